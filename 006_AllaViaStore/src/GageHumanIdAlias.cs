namespace AllaVia.Store;

/// <summary>
/// The human-ID history of one gage (<c>gage_human_id_alias</c>, storage §4.6): the current
/// human ID plus past ones with effective periods, and a rename reason. Searching by an old
/// human ID finds the gage; the unique constraint is one current ID per gage. Effective
/// periods are EXACT DATES (§4.6 pins them to the day), so <see cref="System.DateOnly"/> here
/// unlike the timestamp-based registers. Overlap rejection is application logic (like track
/// overlaps), not a DB constraint — SQLite has no exclusion constraints.
/// </summary>
[StoreTable("gage_human_id_alias")]
public sealed record GageHumanIdAlias : RegisterRow
{
    /// <summary>The gage whose human-ID history this is (storage §4.6).</summary>
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid GageUuid { get; init; }

    /// <summary>A human ID the gage has carried (one per gage at a time).</summary>
    public required string HumanGageId { get; init; }

    /// <summary>The date this ID became the gage's ID.</summary>
    public DateOnly EffectiveFrom { get; init; }

    /// <summary>The date through which this ID applied; null while it is current.</summary>
    public DateOnly? EffectiveThrough { get; init; }

    /// <summary>Why the ID changed (e.g. a numbering scheme change). Free text.</summary>
    public string? RenameReason { get; init; }
}
