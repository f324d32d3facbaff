/*
 * Due-date calculation error codes; InvalidInterval, being zero, is also the enum default.
 */
namespace AllaVia.Due;

public enum DueCalculationErrorCode
{
    InvalidInterval = 0,
    InvalidIntervalUnit = 1,
    InvalidSkipDirection = 2,
    NoAvailableCalendarDate = 3,
    DateOutOfRange = 4
}
