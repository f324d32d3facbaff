/*
 * Two immutable records carry data out of the store: one reports the outcome of a gauge write, the
 * other is one flat row of the gauge register listing.
 */
namespace AllaVia.Store;

/// <summary>
/// RecoveredNumberClaim defaults to false, so callers may omit it.
/// </summary>
public sealed record GageWriteResult(Guid GageUuid, string RevisionId, string CommandId, bool Created,
    bool RecoveredNumberClaim = false);

/// <summary>
/// Only the first nine members are required; the optional rest default to null or false.
/// </summary>
public sealed record GageRegisterRow(
    Guid GageUuid, string HumanGageId, string Description, string Status, string StatusRevisionId,
    string? Assignment, string Kind, DateOnly? NextDueDate, bool IsArchived,
    string? SerialNumber = null, string? StorageLocation = null, DateOnly? LastCalibrationDate = null,
    int? IntervalValue = null, string? IntervalUnit = null, bool IsReferenceStandard = false,
    string? AssetNumber = null, string? Model = null, string? Owner = null, string? Manufacturer = null,
    string? MeasurementUnit = null, string? Calibrator = null, bool InProgress = false,
    string? CustodyHolder = null, string? CustodyDestination = null,
    string? UsageState = null, string? UsageRemaining = null, string? UsageUnit = null,
    string? RevisionId = null, decimal? PurchaseCost = null, int? GracePeriodDays = null);
