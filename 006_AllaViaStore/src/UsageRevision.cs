using System.Data.Common;

namespace AllaVia.Store;

/// <summary>
/// A usage method's revision with counting facts, baseline facts, and Calibration Baseline chain.
/// </summary>
[StoreTable("usage_revision")]
[StoreIntroducedIn(18)]
[StoreCompositeReference(
    "gage_identity",
    new[] { nameof(GageEntityId), nameof(GageUuid) },
    new[] { "entity_id", "gage_uuid" })]
public sealed record UsageRevision : RegisterRow
{
    // Paired with GageUuid, this must match one entity_id and gage_uuid pair in gage_identity, so
    // changing one without the other breaks that composite reference.
    public required string GageEntityId { get; init; }

    public Guid GageUuid { get; init; }

    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    public required string Kind { get; init; }
    public bool Enabled { get; init; }
    public required string Unit { get; init; }
    public required string Limit { get; init; }
    public required string CountingRule { get; init; }
    public required string Enforcement { get; init; }

    public string? MeterReading { get; init; }

    public string? BaselineReading { get; init; }

    public string? CarriedUsage { get; init; }

    public string? OldMeterFinal { get; init; }

    // When set, this must name a revision_id in CalibrationRevision; null leaves the baseline
    // without a linked calibration.
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public string? BaselineCalibrationRevisionId { get; init; }

    public DateTimeOffset? BaselineRecordedAtUtc { get; init; }

    public DateOnly? BaselineRecordedOn { get; init; }

    public string? BaselineSource { get; init; }

    public string? Reason { get; init; }

    public DateTimeOffset RecordedAtUtc { get; init; }

    public DateOnly RecordedOn { get; init; }

    public required string RecordedBy { get; init; }

    public required string RecorderWindowsSid { get; init; }

    public required string RecorderMachineName { get; init; }

    // Null is allowed; when set, this must name an AccessAccountRevision revision_id.
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RecorderAccountRevisionId { get; init; }

    public required string RequestHash { get; init; }
}
