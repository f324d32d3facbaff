using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// AtUse values are copied when the standard is used; StandardGageUuid may be null, but
/// HumanGageIdAtUse is always required.
/// </summary>
[StoreIntroducedIn(11), StoreTable("calibration_standard_snapshot")]
public sealed record CalibrationStandardSnapshot : RegisterRow
{
    public CalibrationStandardSnapshot() : base() { }

    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }
    public int DisplayOrder { get; init; }
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid? StandardGageUuid { get; init; }
    public required string HumanGageIdAtUse { get; init; }
    public string? TraceabilityIdentifierAtUse { get; init; }
    public string? CertificateNumberAtUse { get; init; }
    public string? DueStateAtUse { get; init; }
    public DateOnly? DueDateAtUse { get; init; }

    /// <summary>
    /// The revision link and display order are not carried into the input.
    /// </summary>
    internal CalibrationStandardInput ToInput() => new()
    {
        StandardGageUuid = StandardGageUuid,
        HumanGageIdAtUse = HumanGageIdAtUse,
        TraceabilityIdentifierAtUse = TraceabilityIdentifierAtUse,
        CertificateNumberAtUse = CertificateNumberAtUse,
        DueStateAtUse = DueStateAtUse,
        DueDateAtUse = DueDateAtUse,
    };
}
