namespace AllaVia.Store;

/// <summary>One point-in-time revision of a starter template (<c>shop_template_revision</c>) — a named, user-owned copy of an existing gage's intent.</summary>
[StoreTable("shop_template_revision")]
[StoreIntroducedIn(19)]
public sealed record ShopTemplateRevision : RegisterRow
{
    /// <summary>Current display name.</summary>
    public required string Name { get; init; }

    /// <summary>Freeform operator note; may be null.</summary>
    public string? Description { get; init; }

    /// <summary>The source gage revision the template was snapshotted from.</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string SourceGageRevisionId { get; init; }

    /// <summary>Logical delete.</summary>
    public bool IsRetired { get; init; }
}
