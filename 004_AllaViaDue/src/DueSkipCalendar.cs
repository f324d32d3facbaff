using AllaVia.Store;

namespace AllaVia.Due;

/// <summary>
/// Captures the resolved calendar rules for one due-date classification run.
/// </summary>
/// <param name="WeeklySkipDayMask">Seven recurring weekday bits, with bit zero reserved for Sunday.</param>
/// <param name="DefaultDirection">The direction used when one skip call does not override it.</param>
/// <param name="NamedSkipDates">The instance-local dates blocked by named holidays or other dated skips.</param>
public sealed record DueSkipCalendar(
    int WeeklySkipDayMask,
    string DefaultDirection,
    IReadOnlySet<DateOnly> NamedSkipDates)
{
    /// <summary>
    /// Builds a calculation calendar from the latest storage revision and its resolved skip dates.
    /// </summary>
    public static DueSkipCalendar FromStore(
        SkipCalendarRevision calendar,
        IEnumerable<SkipCalendarDate> dates) =>
        new(
            calendar.WeeklySkipDayMask,
            calendar.DefaultDirection,
            dates
                .Where(date => date.SkipCalendarRevisionId == calendar.RevisionId)
                .Select(date => date.LocalDate)
                .ToHashSet());
}
