namespace AllaVia.Store;

/// <summary>
/// A custody event (<c>custody_event</c>, storage §4.8): the gage's physical location or
/// custodian at a point in time. A null endpoint (place or custodian) means checked out —
/// off-site custody is structured, not a string (§4.8).
/// </summary>
[StoreTable("custody_event")]
public sealed record CustodyEvent : RegisterRow
{
    /// <summary>The gage whose custody this is.</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>When custody changed.</summary>
    public DateTimeOffset OccurredAt { get; init; }

    /// <summary>The custodian person, pinned to a revision; null = no person custodian (e.g. place-only or checked out).</summary>
    [StoreReference(typeof(PersonRevision), "revision_id")]
    public string? CustodianPersonRevisionId { get; init; }

    /// <summary>The custodian organization; at most one custodian target may be set (the §4.8 ban against checked-out custody reading as a specific person, in code).</summary>
    [StoreReference(typeof(OrganizationRevision), "revision_id")]
    public string? CustodianOrganizationRevisionId { get; init; }

    /// <summary>Where the gage left from; null = checked out (off-site). Pinned to a place revision.</summary>
    [StoreReference(typeof(PlaceRevision), "revision_id")]
    public string? FromPlaceRevisionId { get; init; }

    /// <summary>Where the gage is now; null = checked out (off-site).</summary>
    [StoreReference(typeof(PlaceRevision), "revision_id")]
    public string? ToPlaceRevisionId { get; init; }

    /// <summary>A job reference for the transfer, if any. Free text.</summary>
    public string? JobReference { get; init; }

    /// <summary>A free-text note.</summary>
    public string? Note { get; init; }
}
