namespace AllaVia.Store;

[StoreTable("manager_approval_request")]
[StoreIntroducedIn(8)]
public sealed record ManagerApprovalRequest : RegisterRow
{
    public required string Kind { get; init; }

    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    public required string FilesVersion { get; init; }
    public required string SnapshotJson { get; init; }
    public required string RequestHash { get; init; }
    public required string RequestedBy { get; init; }
    public required string RequesterWindowsSid { get; init; }

    /// <summary>
    /// May be null, unlike the manager's account revision on a decision.
    /// </summary>
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RequesterAccountRevisionId { get; init; }

    /// <summary>
    /// Not required; if unset it stays at the default DateTimeOffset, and EffectiveOn likewise
    /// stays at the default date.
    /// </summary>
    public DateTimeOffset RequestedAtUtc { get; init; }
    public required string Reason { get; init; }
    public string? TargetStatus { get; init; }
    public DateOnly EffectiveOn { get; init; }
}

[StoreTable("manager_approval_decision")]
[StoreIntroducedIn(8)]
public sealed record ManagerApprovalDecision : RegisterRow
{
    /// <summary>
    /// Points at one request revision, so a decision stays tied to the exact request row it
    /// answered.
    /// </summary>
    [StoreReference(typeof(ManagerApprovalRequest), "revision_id")]
    public required string RequestRevisionId { get; init; }

    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public required string ManagerAccountRevisionId { get; init; }

    public required string ManagerName { get; init; }
    public required string Decision { get; init; }
    public required string Reason { get; init; }
    public DateTimeOffset DecidedAtUtc { get; init; }
}
