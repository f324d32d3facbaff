/*
 * Words lateness for users: 3 days past due with a 5-day grace reads "In grace period (2 days
 * left)"; otherwise it reports days overdue.
 */
namespace AllaVia.Due;

public static class DueTimingText
{
    public static string OverdueOrGrace(int daysPastDue, int? gracePeriodDays)
    {
        if (daysPastDue > 0 && gracePeriodDays is > 0 && daysPastDue <= gracePeriodDays.Value)
        {
            var remaining = gracePeriodDays.Value - daysPastDue;
            return $"In grace period ({remaining} {(remaining == 1 ? "day" : "days")} left)";
        }

        return $"Days overdue: {daysPastDue}";
    }
}
