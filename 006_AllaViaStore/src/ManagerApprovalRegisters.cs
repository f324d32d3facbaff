/*
 * Declares two register rows for manager approval of calibration changes, each mapped by attribute
 * to a store table and marked with introduction version 8. A request row records the command kind,
 * the calibration and gage revisions it concerns, the returned JSON snapshot with its hash, and
 * who asked, why and for what status and date. A decision row points back to one request by its
 * revision id and records the manager's verdict and reason.
 */
using System;

namespace AllaVia.Store;

/// <summary>
/// A command's captured request and, while the approval remains open, its
/// integrity pin. Rows are immutable attestations, never singleton latest
/// cells.
/// </summary>
[StoreTable("manager_approval_request")]
[StoreIntroducedIn(8)]
public sealed record ManagerApprovalRequest : RegisterRow
{
    /// <summary>
    /// The exact command slice asking for this approval.
    /// </summary>
    public required string Kind { get; init; }

    /// <summary>
    /// Points at one specific calibration revision by revision_id, not at a gage's current
    /// calibration.
    /// </summary>
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    public required string FilesVersion { get; init; }

    /// <summary>
    /// Exactly the command's returned JSON payload.
    /// </summary>
    public required string SnapshotJson { get; init; }

    public required string RequestHash { get; init; }

    public required string RequestedBy { get; init; }

    public required string RequesterWindowsSid { get; init; }

    // Local warning metadata only; RequesterWindowsSid/username above are the sole actor.
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RequesterAccountRevisionId { get; init; }

    /// <summary>
    /// Not required, so an initializer that leaves it out stores default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset RequestedAtUtc { get; init; }

    /// <summary>The requester's short display reason.</summary>
    public required string Reason { get; init; }

    /// <summary>
    /// The requested status and local-date effect.
    /// </summary>
    public string? TargetStatus { get; init; }

    /// <summary>
    /// A date with no time or zone; it is not required, so it can be left as DateOnly.MinValue.
    /// </summary>
    public DateOnly EffectiveOn { get; init; }
}

/// <summary>
/// A present manager's accept/reject.
/// </summary>
[StoreTable("manager_approval_decision")]
[StoreIntroducedIn(8)]
public sealed record ManagerApprovalDecision : RegisterRow
{
    /// <summary>
    /// Ties this verdict to exactly one request row.
    /// </summary>
    [StoreReference(typeof(ManagerApprovalRequest), "revision_id")]
    public required string RequestRevisionId { get; init; }

    // Non-authority metadata for dashboards/approval inventory only.
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public required string ManagerAccountRevisionId { get; init; }

    public required string ManagerName { get; init; }

    public required string Decision { get; init; }

    public required string Reason { get; init; }

    public DateTimeOffset DecidedAtUtc { get; init; }
}
