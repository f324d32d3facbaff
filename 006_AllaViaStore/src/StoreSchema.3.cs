using System.Reflection;
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class ScheduleDates
{
    public static bool HasLegacyRules(ScheduleRevision schedule)
        => !string.IsNullOrWhiteSpace(schedule.Recurrence) || schedule.PauseOnComplete || schedule.PauseIntervalValue is not null || !string.IsNullOrWhiteSpace(schedule.PauseIntervalUnit);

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
                _ => throw new InvalidStoreCommandException("Interval unit must be days, weeks, months or years."),
            };
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidStoreCommandException("The interval produces a date outside the supported calendar.", ex);
        }
    }

    public static DateOnly RawNext(DateOnly after, ScheduleRevision schedule)
    {
        Validate(schedule);
        if (schedule.CalendarAnchorDate is not { } anchor)
        {
            return AddInterval(after, (int)schedule.IntervalValue!, schedule.IntervalUnit!);
        }

        // Years count as 12 months each. Any other unit counts as one month per value.
        var months = checked((int)schedule.IntervalValue! * (schedule.IntervalUnit == "years" ? 12 : 1));
        var index = (after.Year - anchor.Year) * 12 + after.Month - anchor.Month;
        // This starts at the last interval step at or before the month of after. Integer division
        // truncates toward zero, and the clamp keeps a date before the anchor from giving a
        // negative step.
        var step = Math.Max(0, index / months);
        try
        {
            while (true)
            {
                // Each month is reached from the anchor rather than from the previous candidate,
                // so end-of-month clamping does not build up. Jan 31 plus two months is Mar 31,
                // not Mar 28.
                var monthStart = anchor.AddMonths(checked(step * months));
                var candidate = monthStart;
                if (schedule.CalendarOrdinal is { } ordinal)
                {
                    var weekday = (int)schedule.CalendarWeekday!;
                    var firstDay = ordinal == -1 ? new DateOnly(monthStart.Year, monthStart.Month, DateTime.DaysInMonth(monthStart.Year, monthStart.Month)) : new DateOnly(monthStart.Year, monthStart.Month, 1);
                    // Both offsets use DayOfWeek numbering, with Sunday as 0. For the last Friday
                    // (5) in a month ending on a Wednesday (3), (7+3-5)%7 = 5, so the result is 5
                    // days back. For the second Friday after a Monday first day, (5-1+7)%7 + 7 =
                    // 11 days on.
                    var offset = ordinal == -1
                        ? -(((7 + (int)firstDay.DayOfWeek - weekday) % 7))
                        : (weekday - (int)firstDay.DayOfWeek + 7) % 7 + (ordinal - 1) * 7;
                    candidate = firstDay.AddDays(offset);
                }
                // The comparison is strict, so an occurrence on after itself is skipped.
                if (candidate > after)
                {
                    return candidate;
                }
                step++;
            }
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidStoreCommandException("No next occurrence fits within the supported calendar.", ex);
        }
    }

}

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
sealed class StoreTableAttribute(string name) : Attribute
{
    internal string Name { get; } = name;
    public string[] UniqueColumns { get; init; } = [];
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = false)]
sealed class StoreIntroducedInAttribute(int schemaVersion) : Attribute
{
    internal int SchemaVersion { get; } = schemaVersion;
}

[AttributeUsage(AttributeTargets.Property)]
sealed class StoreRequiredAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property)]
sealed class StoreAsIntegerAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property)]
sealed class StoreReferenceAttribute(Type targetType, string targetColumn = "revision_id") : Attribute
{
    internal StoreReferenceAttribute(string targetTable, string targetColumn) : this((Type)null!, targetColumn) => TargetTable = targetTable;
    internal Type TargetType { get; } = targetType;
    internal string? TargetTable { get; }
    internal string TargetColumn { get; } = targetColumn;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
sealed class StoreCompositeReferenceAttribute(string targetTable, string[] localProperties, string[] targetColumns) : Attribute
{
    internal string TargetTable { get; } = targetTable;
    internal string[] LocalProperties { get; } = localProperties;
    internal string[] TargetColumns { get; } = targetColumns;
}

public static class StoreSchemaManifest
{
    private static readonly string[] InfrastructureTables =
    [
        "action_log",
        "action_target",
        "external_identity",
        "gage_identity",
        "import_batch",
        "import_source_hash",
        "schema_migration",
        "store_capability",
    ];

    /// <summary>
    /// A concrete row type without StoreTable makes this initializer throw on first use of the
    /// class.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, StoreTableAttribute> ModelTables = typeof(RegisterRow).Assembly.GetTypes()
        .Where(type => !type.IsAbstract && typeof(RegisterRow).IsAssignableFrom(type))
        .ToDictionary(type => type, type => type.GetCustomAttribute<StoreTableAttribute>() ?? throw new InvalidOperationException($"Register row {type.Name} has no store table."));

    internal static IReadOnlyDictionary<Type, StoreTableAttribute> TablesByType => ModelTables;

    /// <summary>
    /// Types without the attribute count as present from version 1.
    /// </summary>
    internal static int IntroducedIn(Type type) => type.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion ?? 1;
    internal static IReadOnlyDictionary<Type, StoreTableAttribute> TablesAtVersion(int schemaVersion)
        => ModelTables.Where(pair => IntroducedIn(pair.Key) <= schemaVersion).ToDictionary(pair => pair.Key, pair => pair.Value);

    public static IReadOnlyList<string> ProtectedTables { get; } =
        [.. ModelTables.Values.Select(value => value.Name).Concat(InfrastructureTables).Order(StringComparer.Ordinal)];

    /// <summary>
    /// store_capability is protected only from schema version 2 onward.
    /// </summary>
    internal static IReadOnlyList<string> ProtectedTablesAtVersion(int schemaVersion)
        => [.. TablesAtVersion(schemaVersion).Values.Select(value => value.Name).Concat(InfrastructureTables.Where(table => table != "store_capability" || schemaVersion >= 2)).Order(StringComparer.Ordinal)];
}
