using System;

namespace AllaVia.Store;

[StoreTable("skip_calendar_revision")]
public sealed record SkipCalendarRevision : RegisterRow
{
    [StoreReference(typeof(ShopRevision), "revision_id")]
    public required string ShopRevisionId { get; init; }

    public required string Name { get; init; }

    public int WeeklySkipDayMask { get; init; }

    public required string DefaultDirection { get; init; }

    public bool IsRetired { get; init; }
}
