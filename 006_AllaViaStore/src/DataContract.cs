/*
 * Declares the attributes that map register row types to store tables, schema versions, and
 * required, integer and reference columns. From them it builds by reflection the list of tables
 * each schema version protects, adding fixed infrastructure tables.
 */
using System.Reflection;

namespace AllaVia.Store;

/// <summary>
/// Table name for each row class. It is not inherited, so each concrete row type needs its own or
/// the manifest fails.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class StoreTableAttribute(string name) : Attribute
{
    internal string Name { get; } = name;
    public string[] UniqueColumns { get; init; } = [];
}

/// <summary>
/// Schema version in which a class or property first appears; a class without it counts as version
/// 1.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, Inherited = false)]
internal sealed class StoreIntroducedInAttribute(int schemaVersion) : Attribute
{
    internal int SchemaVersion { get; } = schemaVersion;
}

[AttributeUsage(AttributeTargets.Property)]
internal sealed class StoreRequiredAttribute : Attribute;

[AttributeUsage(AttributeTargets.Property)]
internal sealed class StoreAsIntegerAttribute : Attribute;

/// <summary>
/// Single-column reference given either by a target row type, whose column defaults to revision_id,
/// or by a literal table name and column. Exactly one of TargetType and TargetTable is set.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
internal sealed class StoreReferenceAttribute : Attribute
{
    internal StoreReferenceAttribute(Type targetType, string targetColumn = "revision_id")
    {
        TargetType = targetType;
        TargetColumn = targetColumn;
    }

    internal StoreReferenceAttribute(string targetTable, string targetColumn)
    {
        TargetTable = targetTable;
        TargetColumn = targetColumn;
    }

    internal Type? TargetType { get; }
    internal string? TargetTable { get; }
    internal string TargetColumn { get; }
}

/// <summary>
/// Multi-column reference to a named table. It is repeatable, so one class can declare several.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
internal sealed class StoreCompositeReferenceAttribute(
    string targetTable, string[] localProperties, string[] targetColumns) : Attribute
{
    internal string TargetTable { get; } = targetTable;
    internal string[] LocalProperties { get; } = localProperties;
    internal string[] TargetColumns { get; } = targetColumns;
}

public static class StoreSchemaManifest
{
    /// <summary>
    /// Declared before the fields that read it, because static initializers run in textual order.
    /// </summary>
    private static readonly string[] InfrastructureTables =
    [
        "action_log", "action_target", "external_identity", "gage_identity", "import_batch",
        "import_source_hash", "schema_migration", "store_capability"
    ];

    /// <summary>
    /// Every concrete RegisterRow subclass in the assembly must carry StoreTable. A missing one
    /// throws while the class initializes, so any first use of the manifest fails.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, StoreTableAttribute> ModelTables =
        typeof(RegisterRow).Assembly.GetTypes()
            .Where(type => !type.IsAbstract && typeof(RegisterRow).IsAssignableFrom(type))
            .ToDictionary(type => type, type => type.GetCustomAttribute<StoreTableAttribute>()
                ?? throw new InvalidOperationException($"Register row {type.Name} has no store table."));

    public static IReadOnlyList<string> ProtectedTables { get; } = ModelTables.Values.Select(value => value.Name)
        .Concat(InfrastructureTables).Order(StringComparer.Ordinal).ToArray();

    internal static IReadOnlyDictionary<Type, StoreTableAttribute> TablesByType => ModelTables;

    internal static IReadOnlyDictionary<Type, StoreTableAttribute> TablesAtVersion(int schemaVersion) =>
        ModelTables.Where(pair => IntroducedIn(pair.Key) <= schemaVersion)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// store_capability counts only from version 2, and a row type counts only once its
    /// IntroducedIn version is reached. For example, version 28 omits scan_code_revision and
    /// version 29 includes it. Names sort ordinally for a stable order.
    /// </summary>
    internal static IReadOnlyList<string> ProtectedTablesAtVersion(int schemaVersion) =>
        TablesAtVersion(schemaVersion).Values.Select(value => value.Name)
            .Concat(InfrastructureTables.Where(table => table != "store_capability" || schemaVersion >= 2))
            .Order(StringComparer.Ordinal).ToArray();

    internal static int IntroducedIn(Type type) => type.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion ?? 1;
}
