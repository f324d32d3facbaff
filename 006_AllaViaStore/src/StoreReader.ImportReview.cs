/*
 * Import review: the read-only view of what a foreign-database import kept for review. The import
 * archives every selected source row whole ("source_record") and the profile fields shown to a
 * reviewer ("review_fields") as unmapped leftovers, one pair per area and source key, and records
 * its notices as import warnings keyed by area and source key. A calibration record reads its
 * archived historical instruction links from the same rows.
 */
using System.Text.Json;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>Rows per review page.</summary>
    const int ImportReviewPageSize = 100;

    /// <summary>Longer cell text is cut on a page; the record view shows it whole.</summary>
    const int ImportReviewCellLength = 500;

    /// <summary>
    /// Archived rows per area, in area order, and the warnings grouped by code and area with the
    /// first message of each group.
    /// </summary>
    public static ImportReviewSummary ReadImportReviewSummary(string path)
    {
        var areas = ReadCurrent<UnmappedLeftover>(path).Where(row => row.SourceFieldName == "review_fields")
            .GroupBy(row => row.SourceEntityType, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => new ImportReviewCount(group.Key, group.Count())).ToArray();
        var issues = ReadCurrent<ImportWarning>(path)
            .GroupBy(row => (row.Code, Area: row.AffectedEntityType ?? ""))
            .OrderBy(group => group.Key.Area, StringComparer.Ordinal).ThenBy(group => group.Key.Code, StringComparer.Ordinal)
            .Select(group => new ImportReviewIssueCount(group.Key.Code, group.Key.Area, group.Count(), group.First().Message)).ToArray();
        return new ImportReviewSummary(areas, issues);
    }

    /// <summary>
    /// One page of an area's review rows in source-key order. A search keeps rows whose key or any
    /// field contains the text, ignoring case; a parent field and key keep rows whose field holds
    /// exactly that key, such as the calibrations of one gage.
    /// </summary>
    public static ImportReviewPage ReadImportReviewPage(string path, string area, int offset, string? search,
        string? parentField, string? parentKey)
    {
        var rows = ImportReviewRows(path, area, "review_fields")
            .Where(row => parentField is null || (row.Fields.GetValueOrDefault(parentField)?.Value ?? "") == (parentKey ?? ""))
            .Where(row => string.IsNullOrWhiteSpace(search) || row.Key.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
                || row.Fields.Values.Any(cell => cell.Value.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        var page = rows.Skip(offset).Take(ImportReviewPageSize).Select(row => row with
        {
            Fields = row.Fields.ToDictionary(field => field.Key, field => field.Value.Value.Length > ImportReviewCellLength
                ? field.Value with { Value = field.Value.Value[..ImportReviewCellLength], Truncated = true } : field.Value)
        }).ToArray();
        return new ImportReviewPage(rows.Length, offset, ImportReviewPageSize, page);
    }

    /// <summary>
    /// The whole archived source row of one key with the warnings the import raised for it.
    /// </summary>
    public static ImportReviewRecord ReadImportReviewRecord(string path, string area, string key)
    {
        var original = ImportReviewRows(path, area, "source_record").SingleOrDefault(row => row.Key == key)
            ?? throw new InvalidStoreCommandException("That source record is not in this import review.");
        var warnings = ReadCurrent<ImportWarning>(path)
            .Where(row => row.AffectedEntityType == area && row.AffectedExternalKey == key)
            .Select(row => row.Message).ToArray();
        return new ImportReviewRecord(original, warnings);
    }

    /// <summary>
    /// The historical instruction links an import archived for these calibration versions: the
    /// "calibrationInstructions" review rows whose calibration key is the one a version was
    /// imported under, with the instruction's identity and title from its archived
    /// "procedures" row when there is one.
    /// </summary>
    static IReadOnlyList<ImportedCalibrationInstructionReference> ReadImportedCalibrationInstructionReferences(
        Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction transaction,
        IEnumerable<CalibrationRevision> revisions)
    {
        var keys = revisions.Where(r => r.ExternalKey.StartsWith("calibration:", StringComparison.Ordinal))
            .Select(r => r.ExternalKey["calibration:".Length..]).ToHashSet(StringComparer.Ordinal);
        var archived = ReadRows<UnmappedLeftover>(connection)
            .Where(row => row.SourceFieldName == "review_fields" && row.RawValue is not null)
            .ToLookup(row => row.SourceEntityType, row => (Key: row.SourceExternalKey,
                Fields: JsonSerializer.Deserialize<Dictionary<string, ImportReviewCell?>>(row.RawValue!) ?? []));
        var procedures = archived["procedures"].ToDictionary(row => row.Key, row => row.Fields, StringComparer.Ordinal);
        static string? Cell(Dictionary<string, ImportReviewCell?>? fields, string name) => fields?.GetValueOrDefault(name)?.Value;
        return archived["calibrationInstructions"].Where(link => keys.Contains(Cell(link.Fields, "calibrationKey") ?? ""))
            .OrderBy(link => link.Key, StringComparer.Ordinal)
            .Select(link =>
            {
                var instruction = Cell(link.Fields, "procedureKey");
                var procedure = instruction is null ? null : procedures.GetValueOrDefault(instruction);
                return new ImportedCalibrationInstructionReference(link.Key, instruction, Cell(procedure, "identity"), Cell(procedure, "title"));
            }).ToArray();
    }

    /// <summary>The archived rows of one area and kind, ordered by source key.</summary>
    static IEnumerable<ImportReviewRow> ImportReviewRows(string path, string area, string fieldName) =>
        ReadCurrent<UnmappedLeftover>(path)
            .Where(row => row.SourceEntityType == area && row.SourceFieldName == fieldName && row.RawValue is not null)
            .OrderBy(row => row.SourceExternalKey, StringComparer.Ordinal)
            .Select(row => new ImportReviewRow(row.SourceExternalKey,
                (JsonSerializer.Deserialize<Dictionary<string, ImportReviewCell?>>(row.RawValue!) ?? [])
                    .ToDictionary(cell => cell.Key, cell => new ImportReviewCell(cell.Value?.Kind ?? "null", cell.Value?.Value ?? ""))));
}
