/*
 * Immutable records pairing an import's review JSON and time with each gage saved, keyed by its
 * spreadsheet row.
 */
namespace AllaVia.Store;

public sealed record SpreadsheetSavedGage(int Row, Guid GageUuid, string RevisionId,
    IReadOnlyDictionary<string, string> Fields);

public sealed record SpreadsheetImportReceipt(string Id, string ReviewJson,
    IReadOnlyList<SpreadsheetSavedGage> Saved, DateTimeOffset ImportedAt);
