/*
 * Computes calendar due dates for a schedule revision. Without an anchor, the interval is added
 * once to the previous date. With an anchor, it returns the first anchored occurrence after that
 * date, optionally moved to the nth or last matching weekday of the month. Dates that fall outside
 * the calendar come back as InvalidStoreCommandException.
 */
namespace AllaVia.Store;

/// <summary>Calendar arithmetic for a resolved schedule, with no store dependency.</summary>
public static partial class ScheduleDates
{
    // A schedule using recurrence/pause rules cannot be rescheduled by this calculator.
    public static bool HasLegacyRules(ScheduleRevision schedule) =>
        !string.IsNullOrWhiteSpace(schedule.Recurrence) || schedule.PauseOnComplete
        || schedule.PauseIntervalValue is not null || !string.IsNullOrWhiteSpace(schedule.PauseIntervalUnit);

    /// <summary>
    /// Weeks become days with checked multiplication, so an overflowing count and an out-of-range
    /// date are both rethrown as the store's command exception.
    /// </summary>
    public static DateOnly AddInterval(DateOnly origin, int value, string unit)
    {
        try
        {
            return unit switch
            {
                "days" => origin.AddDays(value),
                "weeks" => origin.AddDays(checked(value * 7)),
                "months" => origin.AddMonths(value),
                "years" => origin.AddYears(value),
                _ => throw new InvalidStoreCommandException("Interval unit must be days, weeks, months or years.")
            };
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidStoreCommandException(
                "The interval produces a date outside the supported calendar.", exception);
        }
    }

    /// <summary>
    /// Refuses a schedule RawNext cannot work from: the interval must be a positive count of days,
    /// weeks, months or years; a calendar anchor needs months or years; an nth or last weekday
    /// (ordinal 1 to 4, or -1 for last, with weekday 0 Sunday to 6 Saturday) needs an anchor and
    /// both values. A paused schedule passes, so pause and resume can validate it as it stands.
    /// </summary>
    public static void Validate(ScheduleRevision schedule)
    {
        if (schedule.IntervalValue is not > 0 || schedule.IntervalUnit is not ("days" or "weeks" or "months" or "years"))
        {
            throw new InvalidStoreCommandException("Set a positive interval in days, weeks, months or years.");
        }
        if (schedule.CalendarAnchorDate is not null && schedule.IntervalUnit is not ("months" or "years"))
        {
            throw new InvalidStoreCommandException("A fixed calendar date repeats in months or years.");
        }
        if (schedule.CalendarOrdinal is not null || schedule.CalendarWeekday is not null)
        {
            if (schedule.CalendarAnchorDate is null || schedule.CalendarOrdinal is not (1 or 2 or 3 or 4 or -1)
                || schedule.CalendarWeekday is not (>= 0 and <= 6))
            {
                throw new InvalidStoreCommandException(
                    "Choose a fixed calendar date, the week (first to fourth, or last) and the weekday together.");
            }
        }
    }

    /// <summary>
    /// Returns the first occurrence strictly after the given date. A paused schedule throws, and a
    /// schedule without an anchor just adds the interval once.
    /// </summary>
    public static DateOnly RawNext(DateOnly after, ScheduleRevision schedule)
    {
        Validate(schedule);
        // A paused schedule has no defined next occurrence until resumed.
        if (schedule.PausedOn is not null)
        {
            throw new InvalidStoreCommandException(
                "This calibration schedule is paused. Resume it before calculating a new due date.");
        }

        if (schedule.CalendarAnchorDate is not { } anchor)
        {
            return AddInterval(after, schedule.IntervalValue!.Value, schedule.IntervalUnit!);
        }

        // Month and year cadence is computed from the calendar anchor, never updated iteratively.
        int months = checked(schedule.IntervalValue!.Value * (schedule.IntervalUnit == "years" ? 12 : 1));
        int diff = (after.Year - anchor.Year) * 12 + after.Month - anchor.Month;
        // Jumps close to the answer instead of stepping from the anchor. With an anchor of 15 Jan
        // 2024, every 3 months, after 20 May 2024: diff is 4 and step is 1, so the candidate is 15
        // Apr; that is not later, so step 2 gives 15 Jul. A date before the anchor gives a
        // negative diff, which clamps to step 0.
        int step = Math.Max(0, diff / months);
        try
        {
            while (true)
            {
                var monthStart = anchor.AddMonths(checked(step * months));
                var candidate = monthStart;
                if (schedule.CalendarOrdinal is { } ordinal)
                {
                    int weekday = schedule.CalendarWeekday!.Value;
                    var first = ordinal == -1
                        ? new DateOnly(monthStart.Year, monthStart.Month,
                            DateTime.DaysInMonth(monthStart.Year, monthStart.Month))
                        : new DateOnly(monthStart.Year, monthStart.Month, 1);
                    // For ordinal n, this is the days to the first matching weekday plus n minus 1
                    // weeks. If the month starts on a Friday (5), weekday 3 with ordinal 2 gives 5
                    // + 7 = 12, so the 13th. For minus 1, it walks back from the last day of the
                    // month to that weekday.
                    int offset = ordinal == -1
                        ? -(((int)first.DayOfWeek - weekday + 7) % 7)
                        : ((weekday - (int)first.DayOfWeek + 7) % 7) + ((ordinal - 1) * 7);
                    candidate = first.AddDays(offset);
                }

                // The comparison is strict, so an occurrence on the given date itself is passed
                // over and the loop tries the next step.
                if (candidate > after)
                {
                    return candidate;
                }

                step++;
            }
        }
        catch (Exception exception) when (exception is ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidStoreCommandException(
                "No next occurrence fits within the supported calendar.", exception);
        }
    }
}
