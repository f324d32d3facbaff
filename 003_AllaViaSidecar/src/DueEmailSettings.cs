/*
 * Holds the reminder mail connection, recipients, schedule and due-list options.
 */
namespace AllaVia.Sidecar;

internal sealed record DueEmailSettings(string Host, int Port, string Security, string From, string Username, string Password, string[] Recipients, string DailyTime, int HorizonDays, bool IncludeOverdue);
