using System.Collections.Generic;

namespace AllaVia.Importing;

/// <summary>
/// Counts for one source column, split into null, empty text and other cells.
/// </summary>
public sealed record ImportColumnCoverage(
    string SourceColumn,
    IReadOnlyList<string> ProfileFields,
    long NullCells,
    long EmptyTextCells,
    long OtherCells);

/// <summary>
/// Per-area source, archived and operational totals, with its limitation and per-column counts.
/// </summary>
public sealed record ImportAreaCoverage(
    string Area,
    int SourceRows,
    long SourceCells,
    int ArchivedRows,
    long ArchivedCells,
    int OperationalRows,
    int RowsWithoutOperationalRecord,
    int RowsWithNotices,
    string Limitation,
    IReadOnlyList<ImportColumnCoverage> Columns);
