namespace AllaVia.Due;

/// <summary>
/// Provides the interval-then-skip due-date contract.
/// </summary>
public static class DueCalculator
{
    /// <summary>
    /// Projects a due date from an origin, adding the configured interval before adjusting skipped dates.
    /// </summary>
    /// <param name="origin">The calendar date the interval is measured from.</param>
    /// <param name="intervalValue">A non-negative whole-number interval size.</param>
    /// <param name="intervalUnit">The stable unit: days, months, or years.</param>
    /// <param name="skipCalendar">The instance skip calendar, or null when adjustment is disabled.</param>
    /// <param name="skipDirection">An optional override for this call only; otherwise the calendar default is used.</param>
    /// <returns>The adjusted calendar date identifying when calibration is due.</returns>
    /// <exception cref="DueCalculationException">The interval is invalid, date arithmetic overflows, or every weekday is skipped.</exception>
    public static DateOnly NextDue(
        DateOnly origin,
        int intervalValue,
        string intervalUnit,
        DueSkipCalendar? skipCalendar,
        string? skipDirection = null)
    {
        // A zero interval is allowed and projects the origin itself before any skipping.
        if (intervalValue < 0)
        {
            throw new DueCalculationException(
                DueCalculationErrorCode.InvalidInterval,
                "The due interval cannot be negative.");
        }

        DateOnly projected;
        try
        {
            // AddMonths and AddYears clamp to the month end: Jan 31 plus one month gives Feb 28,
            // or Feb 29 in a leap year.
            projected = intervalUnit switch
            {
                "days" => origin.AddDays(intervalValue),
                "months" => origin.AddMonths(intervalValue),
                "years" => origin.AddYears(intervalValue),
                _ => throw new DueCalculationException(
                    DueCalculationErrorCode.InvalidIntervalUnit,
                    $"Unsupported interval unit '{intervalUnit}'."),
            };
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new DueCalculationException(
                DueCalculationErrorCode.DateOutOfRange,
                "The due interval produced a date outside the supported calendar range.",
                exception);
        }

        // Without a calendar, the direction is never checked, so an unknown value does not fail
        // here.
        if (skipCalendar is null)
        {
            return projected;
        }

        // If all seven weekday bits are set, the skip loop could never reach an open day, so this
        // fails before looping. Bits above the low seven are ignored.
        if ((skipCalendar.WeeklySkipDayMask & 0b1111111) == 0b1111111)
        {
            throw new DueCalculationException(
                DueCalculationErrorCode.NoAvailableCalendarDate,
                "Every weekly calendar day is skipped.");
        }

        var effectiveDirection = skipDirection ?? skipCalendar.DefaultDirection;
        var step = effectiveDirection switch
        {
            "forward" => 1,
            "backward" => -1,
            _ => throw new DueCalculationException(
                DueCalculationErrorCode.InvalidSkipDirection,
                $"Unsupported skip direction '{effectiveDirection}'."),
        };

        // This loop ends because at least one weekday is open and the named dates are a finite
        // set. Stepping can still run past the DateOnly range.
        while (IsSkipDay(projected, skipCalendar))
        {
            try
            {
                projected = projected.AddDays(step);
            }
            catch (ArgumentOutOfRangeException exception)
            {
                throw new DueCalculationException(
                    DueCalculationErrorCode.DateOutOfRange,
                    "Skip-calendar adjustment produced a date outside the supported calendar range.",
                    exception);
            }
        }

        return projected;
    }

    private static bool IsSkipDay(DateOnly date, DueSkipCalendar calendar)
    {
        // DayOfWeek runs from Sunday = 0 to Saturday = 6, so Sunday maps to 1 and Saturday to 64.
        var weekdayBit = 1 << (int)date.DayOfWeek;
        return (calendar.WeeklySkipDayMask & weekdayBit) != 0 || calendar.NamedSkipDates.Contains(date);
    }
}
