namespace AllaVia.Store;

public sealed record CalibrationStandardInput
{
    public Guid? StandardGageUuid { get; init; }
    public required string HumanGageIdAtUse { get; init; }
    public string? TraceabilityIdentifierAtUse { get; init; }
    public string? CertificateNumberAtUse { get; init; }
    public string? DueStateAtUse { get; init; }
    public DateOnly? DueDateAtUse { get; init; }

    /// <summary>
    /// Copies each snapshot field one to one. A property added to either type must be mapped here
    /// too, or it stays unset.
    /// </summary>
    internal static CalibrationStandardInput FromReading(ReadingStandardSnapshot row) => new()
    {
        StandardGageUuid = row.StandardGageUuid,
        HumanGageIdAtUse = row.HumanGageIdAtUse,
        TraceabilityIdentifierAtUse = row.TraceabilityIdentifierAtUse,
        CertificateNumberAtUse = row.CertificateNumberAtUse,
        DueStateAtUse = row.DueStateAtUse,
        DueDateAtUse = row.DueDateAtUse,
    };
}
