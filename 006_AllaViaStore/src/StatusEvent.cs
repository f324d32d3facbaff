namespace AllaVia.Store;

/// <summary>
/// A status event (<c>status_event</c>, storage §4.7): the gage moves to a status, pinned to a
/// revision of the configuration's status vocabulary. Statuses are never deleted (§8.10) and the
/// gage's CURRENT status is DERIVED from its event history (latest effective date wins) — never
/// stored (§4.7). This register provides the substrate.
/// </summary>
[StoreTable("status_event")]
public sealed record StatusEvent : RegisterRow
{
    /// <summary>The gage whose status this is.</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>The status, pinned to a revision of the configuration's status vocabulary.</summary>
    [StoreReference(typeof(StatusDefinitionRevision), "revision_id")]
    public required string StatusDefinitionRevisionId { get; init; }

    /// <summary>When the status took effect — event date (§4.7).</summary>
    public DateOnly EffectiveOn { get; init; }

    /// <summary>Why — e.g. pulled for overdue calibration. Free text.</summary>
    public string? Reason { get; init; }
}
