namespace AllaVia.Store;

/// <summary>
/// An assignment event (<c>assignment_event</c>, storage §4.8): an ownership period — who owns
/// the gage and when. An open period (no effective-through) is the current owner. "Show me what
/// I own" is the assignee FK; the DISPLAYED owner walks the person's member-of history to the
/// human-named node (§4.8) at the time of display, with <c>source_kind</c> and
/// <c>raw_source_text</c> marking third-party and unpinned entries. This register stores the
/// event.
/// </summary>
[StoreTable("assignment_event")]
public sealed record AssignmentEvent : RegisterRow
{
    /// <summary>The gage whose assignment this is.</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>When the assignment took effect — event date.</summary>
    public DateOnly EffectiveOn { get; init; }

    /// <summary>When it ended; null while it is the current assignment.</summary>
    public DateOnly? EffectiveThrough { get; init; }

    /// <summary>
    /// The assignee person, pinned to a revision. Exactly one assignee target is set — person,
    /// organization, or place (the attribution-envelope rule in code, not a DB constraint,
    /// §4.8).
    /// </summary>
    [StoreReference(typeof(PersonRevision), "revision_id")]
    public string? AssigneePersonRevisionId { get; init; }

    /// <summary>The assignee organization (structured assignment, §4.8).</summary>
    [StoreReference(typeof(OrganizationRevision), "revision_id")]
    public string? AssigneeOrganizationRevisionId { get; init; }

    /// <summary>The assignee place.</summary>
    [StoreReference(typeof(PlaceRevision), "revision_id")]
    public string? AssigneePlaceRevisionId { get; init; }

    /// <summary>
    /// Where the assignee text came from (§4.8). The column is not a CHECK; the documented
    /// values are <c>structured</c>, <c>grandfathered</c>, and <c>third_party</c>.
    /// </summary>
    public required string SourceKind { get; init; }

    /// <summary>The raw assignee text, kept when no revision was pinned.</summary>
    public string? RawSourceText { get; init; }

    /// <summary>Why the ownership changed (e.g. custodianship change).</summary>
    public string? Reason { get; init; }
}
