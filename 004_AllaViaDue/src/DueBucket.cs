/*
 * Due-status buckets numbered from one, so a default zero value matches no named bucket.
 */
namespace AllaVia.Due;

public enum DueBucket
{
    Retired = 1,
    Excluded = 2,
    NoSchedule = 3,
    NotApplicable = 4,
    NeverCalibrated = 5,
    InProgress = 6,
    Overdue = 7,
    DueToday = 8,
    DueSoon = 9,
    Future = 10,
    Paused = 11,
    OverdueBeyondGrace = 12
}
