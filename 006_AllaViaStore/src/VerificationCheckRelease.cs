namespace AllaVia.Store;

[StoreTable("verification_check_release")]
[StoreIntroducedIn(15)]
public sealed record VerificationCheckRelease : RegisterRow
{
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string ReviewedGageRevisionId { get; init; }

    /// <summary>
    /// Nullable, while RequestedBy and RequesterWindowsSid are required, so a release can name its
    /// requester without linking an account revision.
    /// </summary>
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RequesterAccountRevisionId { get; init; }

    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? ManagerAccountRevisionId { get; init; }

    public required string RequestedBy { get; init; }
    public required string RequesterWindowsSid { get; init; }
    public string? ApprovedBy { get; init; }
    /// <summary>
    /// Not required, so an initializer that omits it leaves default(DateTimeOffset), not the
    /// current time.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; }
    public required string Reason { get; init; }
    public required string EvidenceSummary { get; init; }
    public required string RequestHash { get; init; }
    public required string ReviewHash { get; init; }
    public required string SnapshotJson { get; init; }
}
