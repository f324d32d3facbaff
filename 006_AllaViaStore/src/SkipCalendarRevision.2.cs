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

/// <summary>
/// Each dated exception belongs to one calendar revision; LocalDate is a DateOnly, so it carries no
/// time of day or offset.
/// </summary>
[StoreTable("skip_calendar_date")]
public sealed record SkipCalendarDate : RegisterRow
{
    [StoreReference(typeof(SkipCalendarRevision), "revision_id")]
    public required string SkipCalendarRevisionId { get; init; }

    public DateOnly LocalDate { get; init; }

    public string? Name { get; init; }
}
