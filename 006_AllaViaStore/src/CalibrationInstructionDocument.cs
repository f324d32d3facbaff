namespace AllaVia.Store
{
    /// <summary>
    /// Shop Document read from the instruction revision bound to an executed
    /// calibration.
    /// </summary>
    public sealed record CalibrationInstructionDocument(
        string InstructionRevisionId,
        string Identity,
        string Revision,
        string Title,
        string? MediaType,
        string Sha256,
        long? ByteLength);
}
