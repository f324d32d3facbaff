using System.Globalization;

namespace AllaVia.Store;

public sealed record ShopClosureInput(DateOnly LocalDate, string? Name = null);

public sealed record ShopCalendarInput(
    Guid RequestId,
    string? ExpectedRevisionId,
    string Name,
    int WeeklySkipDayMask,
    string DefaultDirection,
    bool IsRetired,
    IReadOnlyList<ShopClosureInput> Dates);

public sealed record ShopCalendarVersion(
    SkipCalendarRevision Calendar,
    IReadOnlyList<ShopClosureInput> Dates);

public sealed record ShopCalendarView(
    ShopCalendarVersion Current,
    int UsedByGages,
    IReadOnlyList<ShopCalendarVersion> History);

public sealed record GageCalendarSelection(string? RevisionId, string? Direction = null);

public static class ShopClock
{
    public static DateOnly Today(string timeZoneId)
    {
        return ResolveToday(
            timeZoneId,
            DateTimeOffset.UtcNow,
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS"),
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_AS_OF"));
    }

    internal static DateOnly ResolveToday(
        string timeZoneId,
        DateTimeOffset instant,
        string? testHooks,
        string? testDate)
    {
        // Looked up before the override, so an unknown zone id throws even when a test date is
        // set.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        // Only hooks exactly "1" plus a date enable the override; anything else uses the real
        // clock.
        if (testHooks == "1" && testDate is not null)
        {
            if (!DateOnly.TryParseExact(testDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var parsed))
                throw new InvalidStoreCommandException("The test shop date must use yyyy-MM-dd.");
            return parsed;
        }

        // The shop date follows the zone, not UTC: 02:00 UTC at UTC-5 is 21:00 the previous day.
        var local = TimeZoneInfo.ConvertTime(instant, timeZone);
        return DateOnly.FromDateTime(local.DateTime);
    }
}
