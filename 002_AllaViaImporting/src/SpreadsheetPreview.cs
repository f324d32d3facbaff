using System.Security.Cryptography;
using System.Text;
using AllaVia.Store;

namespace AllaVia.Importing;

/// <summary>
/// One data row as previewed: its source cells keyed "column: header", the field values after
/// normalization, what needs review, what was changed, and the record it would import (null when
/// it cannot).
/// </summary>
public sealed record SpreadsheetPreviewRow(
    int Row,
    IReadOnlyDictionary<string, string> Source,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<SpreadsheetFlag> Flags,
    IReadOnlyList<SpreadsheetChange> Changes,
    string Action,
    GageRecordInput? Record,
    IReadOnlyList<string> References);

/// <summary>The reviewed preview of one sheet, with its totals and the rows chosen for spot checks.</summary>
public sealed record SpreadsheetPreview(
    string Filename,
    string SourceSha256,
    string Sheet,
    DateTimeOffset Timestamp,
    SpreadsheetProfile Profile,
    IReadOnlyList<SpreadsheetPreviewRow> Rows)
{
    private IReadOnlyList<int>? spotCheckRows;

    public int RowsRead => Rows.Count;
    public int Skipped => Rows.Count(row => row.Action == "skip");
    public int Flagged => Rows.Count(row => row.Action != "skip" && row.Flags.Count > 0);
    /// <summary>Rows that import as Needs Review, either chosen so or carrying that status.</summary>
    public int Queued => Rows.Count(Queues);

    /// <summary>
    /// True when some row imports and every imported row has a record and either has no flags or
    /// goes to the review queue.
    /// </summary>
    public bool Ready => Rows.Any(row => row.Action != "skip")
        && Rows.All(row => row.Action == "skip" || row.Record is not null && (row.Flags.Count == 0 || Queues(row)));

    /// <summary>
    /// Up to five importable rows picked by the hash of the source and row number, so the same
    /// preview always samples the same rows.
    /// </summary>
    public IReadOnlyList<int> SpotCheckRows
    {
        get => spotCheckRows ??= Rows.Where(row => row.Action != "skip" && row.Record is not null)
            .OrderBy(row => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(SourceSha256 + ":" + row.Row))), StringComparer.Ordinal)
            .Take(5).Select(row => row.Row).Order().ToArray();
        init => spotCheckRows = value;
    }

    private static bool Queues(SpreadsheetPreviewRow row) => row.Action != "skip"
        && (row.Action == "review" || row.Record?.Status?.DisplayName == "Needs Review");
}
