namespace AllaVia.Due;

/// <summary>
/// Values start at 1, so a zero value matches no bucket; Summarize reports every member.
/// </summary>
public enum DueBucket
{
    Retired = 1,
    NotInDueList = 2,
    NoSchedule = 3,
    NotApplicable = 4,
    NeverCalibrated = 5,
    InProgress = 6,
    Overdue = 7,
    DueToday = 8,
    DueSoon = 9,
    Future = 10,
    Paused = 11,
}

public enum DueCalculationErrorCode
{
    InvalidInterval,
    InvalidIntervalUnit,
    InvalidSkipDirection,
    NoAvailableCalendarDate,
    DateOutOfRange,
}
