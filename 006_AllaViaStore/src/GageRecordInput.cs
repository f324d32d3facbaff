using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Equality and with-expressions work member by member. The list properties compare by reference,
/// so inputs holding equal items in separate lists are unequal, and a with-copy shares the same
/// list instances.
/// </summary>
public sealed record GageRecordInput
{
    public Guid? GageUuid { get; init; }

    public string? ExpectedRevisionId { get; init; }

    /// <summary>
    /// Required, so every object initializer must set it; the compiler rejects one that omits it.
    /// </summary>
    public required string HumanGageId { get; init; }

    public string? Description { get; init; }

    public string? Notes { get; init; }

    public GageTermSelection? Status { get; init; }

    /// <summary>
    /// Defaults to true when the caller leaves it unset.
    /// </summary>
    public bool StatusParticipatesInDueList { get; init; } = true;

    public GageTermSelection? Kind { get; init; }

    public GageTermSelection? Assignment { get; init; }

    public GageTermSelection? Manufacturer { get; init; }

    public GageTermSelection? Department { get; init; }

    public string? Model { get; init; }

    public string? SerialNumber { get; init; }

    public string? AssetNumber { get; init; }

    public string? TraceabilityIdentifier { get; init; }

    public bool IsReferenceStandard { get; init; }

    public GageTermSelection? StorageLocation { get; init; }

    public DateOnly? InServiceDate { get; init; }

    public DateOnly? RetirementDate { get; init; }

    public GageTermSelection? Owner { get; init; }

    public string OwnershipKind { get; init; } = "";

    public GageTermSelection? Calibrator { get; init; }

    public decimal? EstimatedCalibrationHours { get; init; }

    public decimal? EstimatedCalibrationCost { get; init; }

    public string? DrawingNumber { get; init; }

    public DateOnly? DrawingDate { get; init; }

    public string? ChangeLevel { get; init; }

    public DateOnly? PurchaseDate { get; init; }

    public decimal? PurchaseCost { get; init; }

    public GageTermSelection? Supplier { get; init; }

    public int? GracePeriodDays { get; init; }

    public GageTermSelection? MeasurementUnit { get; init; }

    public decimal? RangeMinimum { get; init; }

    public decimal? RangeMaximum { get; init; }

    public decimal? Resolution { get; init; }

    public Guid? ClonedFromGageUuid { get; init; }

    /// <summary>
    /// Defaults to an empty array rather than null, so an initializer that omits it yields no test
    /// points.
    /// </summary>
    public IReadOnlyList<GageTestPointInput> TestPoints { get; init; }
        = Array.Empty<GageTestPointInput>();

    public IReadOnlyList<GageProcedureInput> Procedures { get; init; }
        = Array.Empty<GageProcedureInput>();

    public IReadOnlyList<GageCustomFieldInput> CustomFields { get; init; }
        = Array.Empty<GageCustomFieldInput>();

    /// <summary>
    /// Unless set, each instance starts with a schedule whose meaning is NoSchedule.
    /// </summary>
    public GageScheduleInput Schedule { get; init; } = new()
    {
        Meaning = ScheduleMeaning.NoSchedule
    };

    public GagePhotoInput? Photo { get; init; }

    public bool RemovePhoto { get; init; }

    public RecordFileChanges? Files { get; init; }

    public DateOnly EffectiveOn { get; init; }

    public GageNumberClaim? NumberClaim { get; init; }
}
