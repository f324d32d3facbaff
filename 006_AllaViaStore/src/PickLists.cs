namespace AllaVia.Store;

[StoreTable("pick_list_revision")]
public sealed record PickListRevision : RegisterRow
{
    [StoreReference(typeof(ShopRevision), "revision_id")]
    public required string ShopRevisionId { get; init; }

    public required string Name { get; init; }

    public required string Purpose { get; init; }

    public bool IsRetired { get; init; }
}

[StoreTable("pick_list_item_revision")]
public sealed record PickListItemRevision : RegisterRow
{
    [StoreReference(typeof(PickListRevision), "revision_id")]
    public required string PickListRevisionId { get; init; }

    public required string StableItemId { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>
    /// DisplayOrder is a plain int, so an item created without setting it gets zero, and the table
    /// declares no unique column for it.
    /// </summary>
    public int DisplayOrder { get; init; }

    public bool IsRetired { get; init; }
}
