using Microsoft.Data.Sqlite;

namespace AllaVia.ForeignDb;

public sealed record ForeignColumnCoverage(
    string Name,
    long Null,
    long Integer,
    long Real,
    long Text,
    long Blob,
    long EmptyText,
    long MaximumBytes);

public sealed class ForeignTableInspection
{
    internal ForeignTableInspection(
        string name,
        string kind,
        IReadOnlyList<ForeignColumnDefinition> columns,
        IReadOnlyList<ForeignRelationship> relationships,
        string? skippedReason)
    {
        Name = name;
        Kind = kind;
        Columns = columns;
        Relationships = relationships;
        SkippedReason = skippedReason;
    }

    public string Name { get; }
    public string Kind { get; }
    public IReadOnlyList<ForeignColumnDefinition> Columns { get; }
    public IReadOnlyList<ForeignRelationship> Relationships { get; }
    public string? SkippedReason { get; }
    public long? RowCount { get; internal set; }
    public bool HasUsablePrimaryKey { get; internal set; }
    public IReadOnlyList<ForeignColumnCoverage> Coverage { get; internal set; } =
        Array.Empty<ForeignColumnCoverage>();
    internal Dictionary<string, string> KeyedRows { get; } = new(StringComparer.Ordinal);
    internal Dictionary<string, long> RowMultiset { get; } =
        new(StringComparer.Ordinal);
}

public sealed record ForeignDatabaseComparison(
    IReadOnlyList<ForeignTableComparison> Tables)
{
    public static ForeignDatabaseComparison Compare(
        ForeignDatabaseInspection left,
        ForeignDatabaseInspection right)
    {
        // ToDictionary throws if one side lists the same table name twice, so names must be unique
        // per inspection.
        var leftTables = left.Tables.ToDictionary(
            table => table.Name,
            StringComparer.Ordinal);
        var rightTables = right.Tables.ToDictionary(
            table => table.Name,
            StringComparer.Ordinal);
        var comparisons = new List<ForeignTableComparison>();
        // Ordinal ordering of the union keeps the result order fixed whatever order either side
        // listed its tables.
        foreach (var name in leftTables.Keys.Union(rightTables.Keys)
            .Order(StringComparer.Ordinal))
        {
            leftTables.TryGetValue(name, out var leftTable);
            rightTables.TryGetValue(name, out var rightTable);
            // Checks run in this order, so a missing table outranks a skipped one, which outranks
            // a schema difference. SequenceEqual is positional, so reordered columns or
            // relationships count as a difference.
            var blocked = leftTable is null
                ? "Table only on right"
                : rightTable is null
                    ? "Table only on left"
                    : leftTable.SkippedReason is not null ||
                        rightTable.SkippedReason is not null
                        ? "Rows not inspected"
                        : leftTable.Kind != rightTable.Kind ||
                            !leftTable.Columns.SequenceEqual(rightTable.Columns) ||
                            !leftTable.Relationships.SequenceEqual(rightTable.Relationships)
                            ? "Schema differs; row matching withheld"
                            : null;
            if (blocked is not null)
            {
                comparisons.Add(new ForeignTableComparison(name,
                    leftTable?.RowCount,
                    rightTable?.RowCount,
                    blocked,
                    null,
                    null,
                    null,
                    null));
                continue;
            }

            // Both sides are known present here because a missing table sets a blocked reason.
            // Keyed matching needs a usable key on both sides; otherwise the multiset path runs.
            if (leftTable!.HasUsablePrimaryKey && rightTable!.HasUsablePrimaryKey)
            {
                var unchanged = 0L;
                var changed = 0L;
                var onlyLeft = 0L;
                // Only left keys are walked; rows found only on the right come from subtraction
                // instead.
                foreach (var (key, digest) in leftTable.KeyedRows)
                {
                    if (!rightTable.KeyedRows.TryGetValue(key, out var rightDigest))
                    {
                        onlyLeft++;
                    }
                    else if (digest == rightDigest)
                    {
                        unchanged++;
                    }
                    else
                    {
                        changed++;
                    }
                }
                comparisons.Add(new ForeignTableComparison(name,
                    leftTable.RowCount,
                    rightTable.RowCount,
                    "Declared primary key",
                    unchanged,
                    changed,
                    onlyLeft,
                    rightTable.RowCount is null ? null : rightTable.RowCount - unchanged - changed));
            }
            else
            {
                // Each distinct row counts min(left, right) times: a row appearing 3 times on the
                // left and once on the right adds 1. Changed stays null because rows have no
                // identity to pair.
                var unchanged = leftTable.RowMultiset.Sum(pair =>
                    Math.Min(pair.Value,
                        rightTable!.RowMultiset.GetValueOrDefault(pair.Key)));
                comparisons.Add(new ForeignTableComparison(name,
                    leftTable.RowCount,
                    rightTable!.RowCount,
                    "Row multiset; identity unavailable",
                    unchanged,
                    null,
                    leftTable.RowCount is null ? null : leftTable.RowCount - unchanged,
                    rightTable.RowCount is null ? null : rightTable.RowCount - unchanged));
            }
        }
        return new ForeignDatabaseComparison(comparisons.AsReadOnly());
    }
}

public sealed record ForeignTableComparison(
    string Name,
    long? LeftRows,
    long? RightRows,
    string MatchBasis,
    long? Unchanged,
    long? Changed,
    long? OnlyLeft,
    long? OnlyRight);
