namespace AllaVia.Store;

public sealed record ImportReviewSummary(IReadOnlyList<ImportReviewCount> Areas, IReadOnlyList<ImportReviewIssueCount> Issues);

/// <summary>
/// Truncated defaults to false, so a cell built without it reads as holding its full value.
/// </summary>
public sealed record ImportReviewCell(string Kind, string Value, bool Truncated = false);

public sealed record ImportReviewRow(string Key, IReadOnlyDictionary<string, ImportReviewCell> Fields);

public sealed record ImportReviewPage(int Total, int Offset, int PageSize, IReadOnlyList<ImportReviewRow> Rows);

public sealed record ImportReviewRecord(ImportReviewRow Original, IReadOnlyList<string> Warnings);
