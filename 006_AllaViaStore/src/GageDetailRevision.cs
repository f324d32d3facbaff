namespace AllaVia.Store;

/// <summary>
/// A revision of a revision-targeted gage bookkeeping detail register row
/// (<c>gage_detail_revision</c>, storage §4.5): drawing, change level, purchase data, grace
/// period. There is no UUID meta row and no conflict row; the detail protocol applies
/// (storage §5.4). The natural key is the targeted revision id.
/// </summary>
[StoreTable("gage_detail_revision")]
[StoreIntroducedIn(4)]
public sealed record GageDetailRevision : RegisterRow
{
    /// <summary>The targeted gage revision (natural key).</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>The drawing number — bookkeeping, distinct from the identity (storage §4.5).</summary>
    public string? DrawingNumber { get; init; }

    /// <summary>The drawing date.</summary>
    public DateOnly? DrawingDate { get; init; }

    /// <summary>The change level as recorded.</summary>
    public string? ChangeLevel { get; init; }

    /// <summary>The purchase date.</summary>
    public DateOnly? PurchaseDate { get; init; }

    /// <summary>The purchase cost (bookkeeping, not sensitive — plain field).</summary>
    public decimal? PurchaseCost { get; init; }

    /// <summary>The supplier, pinned to a specific revision.</summary>
    [StoreReference(typeof(OrganizationRevision), "revision_id")]
    public string? SupplierOrganizationRevisionId { get; init; }

    /// <summary>The due-date grace period in days (storage §8.9).</summary>
    public int? GracePeriodDays { get; init; }
}
