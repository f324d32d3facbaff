namespace AllaVia.Store;

/// <summary>
/// One immutable restricted calibration-date or interval-settings change.
/// </summary>
/// <param name="RequestId">The operator request used as the correction identity.</param>
/// <param name="CalibrationRevisionId">The new calibration edit.</param>
/// <param name="GageRevisionId">The exact approved gage review revision.</param>
/// <param name="PerformedOn">The calibration date recorded by the corrected event.</param>
/// <param name="Reason">The operator-entered reason.</param>
public sealed record CalibrationDateProposal(
    Guid RequestId,
    string CalibrationRevisionId,
    string GageRevisionId,
    DateOnly PerformedOn,
    string Reason);

/// <summary>
/// Immutable evidence that the operator reviewed a restricted calibration edit.
/// </summary>
public sealed record CalibrationDateReview(
    CalibrationDateProposal Proposal,
    string HumanGageId,
    DateOnly OriginalDate,
    DateOnly? OriginalDueDate,
    DateOnly? NextDueDate,
    int? IntervalValue,
    string? IntervalUnit,
    string Availability,
    bool RequiresManager,
    string ReviewHash,
    string SnapshotJson,
    bool PreservesCurrentState = false,
    DateOnly? RecordedDueDate = default,
    string CorrectionKind = "interval",
    bool RequiresRestrictedUseReview = false);

[StoreTable("calibration_date_correction")]
[StoreIntroducedIn(14)]
public sealed record CalibrationDateCorrection : RegisterRow
{
    /// <summary>
    /// The previous and new calibration revision ids together link the corrected edit to the edit
    /// that replaces it.
    /// </summary>
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string PreviousCalibrationRevisionId { get; init; }
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }
    /// <summary>
    /// Pins the exact gage revision the operator reviewed, so later gage edits do not change what
    /// this row records as approved.
    /// </summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string ReviewedGageRevisionId { get; init; }
    /// <summary>
    /// Account links may be null, but RequestedBy and RequesterWindowsSid are always required, so
    /// the requester is named even without one.
    /// </summary>
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RequesterAccountRevisionId { get; init; }
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? ManagerAccountRevisionId { get; init; }
    public required string RequestedBy { get; init; }
    public required string RequesterWindowsSid { get; init; }
    public string? ApprovedBy { get; init; }
    /// <summary>
    /// Not required, so a row built without it holds DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; }
    public required string Reason { get; init; }
    public required string RequestHash { get; init; }
    public required string ReviewHash { get; init; }
    /// <summary>Display-only context; this row is never a restore source.</summary>
    public required string SnapshotJson { get; init; }
}
