/*
 * Builds the audit report for a finished spreadsheet import from two inputs: the review preview
 * JSON stored on the receipt, which is parsed once, and the receipt's saved records. Compose
 * writes a printable document: source, totals, column mapping, per-row changes and flags, spot
 * checks and a sign-off block. Csv writes the same sections as quoted CSV. SpotCheck pairs each
 * bound source cell with its saved value and serves both outputs, so the two stay consistent.
 */
using System.Text;
using System.Text.Json;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed class SpreadsheetMigrationReport(SpreadsheetImportReceipt receipt, ShopRevision? shop = null) : IPrintableReport
{
    /// <summary>
    /// Parsed once at construction. Every section reads this snapshot, except saved records and the
    /// import time, which come from the receipt.
    /// </summary>
    private readonly SpreadsheetPreview preview = JsonSerializer.Deserialize<SpreadsheetPreview>(receipt.ReviewJson, Protocol.JsonOptions)!;
    /// <summary>
    /// "append" and "ignore" are mapping choices, not record fields. Any name missing from the
    /// label table is shown as it is.
    /// </summary>
    private static string Label(string field) => field switch { "append" => "Append to notes", "ignore" => "Ignore", _ => SpreadsheetFields.Labels.GetValueOrDefault(field, field) };
    /// <summary>
    /// Action values other than these three pass through unchanged.
    /// </summary>
    private static string ActionLabel(string action) => action switch { "review" => "Needs Review", "skip" => "Skipped", "import" => "Imported", _ => action };
    public string Title => "Spreadsheet import report";
    public void Compose(ReportDocumentBuilder document)
    {
        // The letterhead and running header appear only when a shop is given and its display name
        // is not blank.
        if (!string.IsNullOrWhiteSpace(shop?.DisplayName))
        {
            document.AddShopLetterhead(shop);
            document.SetRunningHeader(shop.DisplayName + " · " + Title);
        }
        document.AddTitle(Title);
        document.AddParagraph($"Source: {preview.Filename} · Sheet: {preview.Sheet}");
        document.AddParagraph($"SHA-256: {preview.SourceSha256}");
        document.AddParagraph($"Imported: {receipt.ImportedAt:O}");
        // The Imported count is the number of saved records on the receipt; the other totals come
        // from the preview.
        document.AddParagraph($"Rows read: {preview.RowsRead} · Imported: {receipt.Saved.Count} · Skipped: {preview.Skipped} · Flagged: {preview.Flagged} · Queued for review: {preview.Queued}");
        document.AddHeading("Column mapping");
        // Bindings are sorted by column, and the header is taken by position in that sorted order,
        // not by binding.Column. For bindings on columns 3 and 0, column 0 gets Headers[0] and
        // column 3 gets Headers[1]. A missing header yields null and is left out.
        foreach (var (binding, index) in preview.Profile.Bindings.OrderBy(b => b.Column).Select((b, i) => (b, i)))
        {
            var header = preview.Profile.Headers.ElementAtOrDefault(index);
            // Columns are stored zero-based and printed one-based, so column 0 prints as "Column
            // 1".
            document.AddParagraph($"Column {binding.Column + 1}{(string.IsNullOrEmpty(header) ? "" : " (" + header + ")")}: {Label(binding.Field)}");
        }
        document.AddParagraph($"Header rows: {preview.Profile.HeaderStart}–{preview.Profile.HeaderEnd} · Last data row: {preview.Profile.DataEnd?.ToString() ?? "end of sheet"}");
        // A null or unrecognised date order prints "Flag for review".
        var dateOrder = preview.Profile.DateOrder switch { "mdy" => "Month / day / year", "dmy" => "Day / month / year", _ => "Flag for review" };
        document.AddParagraph($"Ambiguous dates: {dateOrder} · Bare interval numbers: {preview.Profile.BareIntervalUnit ?? "Flag for review"}");
        document.AddParagraph($"Blank status: {preview.Profile.DefaultStatus ?? "Flag for review"} · Owner values: {(preview.Profile.OwnerKind == "organization" ? "Organizations" : "People")}");
        foreach (var color in preview.Profile.Colors) document.AddParagraph($"Fill {color.Key}: {color.Value}");
        document.AddHeading("Row results and changes");
        foreach (var row in preview.Rows)
        {
            document.AddParagraph($"Row {row.Row} · {row.Values.GetValueOrDefault("HumanGageId", "")} · {ActionLabel(row.Action)}", bold: true);
            foreach (var change in row.Changes) document.AddParagraph($"{Label(change.Field)}: {change.Source} -> {change.Result}. {change.Reason}");
            foreach (var flag in row.Flags) document.AddParagraph($"Review — {Label(flag.Field)}: {flag.Message}");
        }
        document.AddHeading("Random spot checks — saved database values");
        foreach (var number in preview.SpotCheckRows)
        {
            // Spot-check rows with no saved record, such as skipped rows, are left out of the
            // report.
            var saved = receipt.Saved.SingleOrDefault(r => r.Row == number);
            if (saved is null) continue;
            document.AddHeading($"Row {number} · {saved.Fields.GetValueOrDefault("HumanGageId")}");
            // Each field's source and imported text is split into wrapped pieces, and the shorter
            // side is padded with blanks. If the source splits into 3 pieces and the imported
            // value into 1, the table gets 3 rows, with the field label on the first row only.
            document.AddTable(["Field", "Source row", "Imported record"], SpotCheck(number).SelectMany(pair =>
            {
                var left = document.SplitTableCell(pair[1], 2.5, 8);
                var right = document.SplitTableCell(pair[2], 2.5, 8);
                return Enumerable.Range(0, Math.Max(left.Length, right.Length))
                    .Select(part => new[] { part == 0 ? pair[0] : "", left.ElementAtOrDefault(part) ?? "", right.ElementAtOrDefault(part) ?? "" });
            }), [1.5, 2.5, 2.5]);
        }
        document.AddHeading("Customer sign-off");
        document.AddParagraph("Reviewed by: ____________________    Date: ____________");
        document.AddParagraph("Signature: ______________________    Comments: ______________________________");
    }
    internal IEnumerable<string[]> SpotCheck(int number)
    {
        // Single throws unless exactly one preview row and exactly one saved record carry this
        // number. Both callers first skip numbers that have no saved record.
        var source = preview.Rows.Single(r => r.Row == number);
        var saved = receipt.Saved.Single(r => r.Row == number);
        var shown = new HashSet<string>();
        foreach (var binding in preview.Profile.Bindings.OrderBy(b => b.Column))
        {
            // Source keys begin with the one-based column number and ": ". Matching the prefix "1:
            // " therefore cannot pick up "11: ". Exactly one key must match per bound column.
            var cell = source.Source.Single(p => p.Key.StartsWith($"{binding.Column + 1}: ", StringComparison.Ordinal));
            var imported = binding.Field switch { "ignore" => "Ignored", "append" => "Included in Notes", _ => saved.Fields.GetValueOrDefault(binding.Field) ?? "(blank)" };
            // Only real fields are recorded here, so the final loop lists the saved fields that no
            // source column supplied.
            if (binding.Field is not ("append" or "ignore")) shown.Add(binding.Field);
            yield return [Label(binding.Field), cell.Key + "\n" + cell.Value, imported];
        }
        foreach (var extra in saved.Fields.Where(p => !shown.Contains(p.Key))) yield return [Label(extra.Key), "(No source column)", extra.Value ?? "(blank)"];
    }
    public byte[] Csv()
    {
        var output = new StringBuilder();
        Row(new[] { "Source", preview.Filename, "SHA-256", preview.SourceSha256, "Sheet", preview.Sheet, "Timestamp", receipt.ImportedAt.ToString("O") });
        Row(new[] { "Rows read", preview.RowsRead.ToString(), "Imported", receipt.Saved.Count.ToString(), "Skipped", preview.Skipped.ToString(), "Flagged", preview.Flagged.ToString(), "Queued", preview.Queued.ToString() });
        Row(new[] { "Mapping", JsonSerializer.Serialize(preview.Profile, Protocol.JsonOptions) });
        Row(new[] { "Row", "Gage ID", "Action", "Field", "Source", "Imported / normalized", "Reason" });
        foreach (var row in preview.Rows)
        {
            Row(new[] { row.Row.ToString(), row.Values.GetValueOrDefault("HumanGageId"), ActionLabel(row.Action), "Original row", JsonSerializer.Serialize(row.Source) });
            foreach (var change in row.Changes) Row(new[] { row.Row.ToString(), row.Values.GetValueOrDefault("HumanGageId"), ActionLabel(row.Action), Label(change.Field), change.Source, change.Result, change.Reason });
            foreach (var flag in row.Flags) Row(new[] { row.Row.ToString(), row.Values.GetValueOrDefault("HumanGageId"), ActionLabel(row.Action), Label(flag.Field), row.Values.GetValueOrDefault(flag.Field), "", flag.Message });
        }
        Row(new[] { "Random spot checks", "Field", "Source row", "Imported record" });
        foreach (var number in preview.SpotCheckRows)
        {
            if (receipt.Saved.SingleOrDefault(r => r.Row == number) is null) continue;
            foreach (var line in SpotCheck(number)) Row(new[] { number.ToString(), line[0], line[1], line[2] });
        }
        Row(new[] { "Customer sign-off", "Name:", "Date:", "Signature:", "Comments:" });
        // The UTF-8 byte-order mark is prepended so spreadsheet programs detect the encoding.
        return new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(output.ToString())).ToArray();
        void Row(string[] values) => output.AppendLine(string.Join(",", values.Select(value =>
        {
            var text = value ?? "";
            // A leading apostrophe is added when the first non-blank character is =, +, - or @, so
            // the cell is not evaluated as a formula. Negative numbers such as "-5" get the prefix
            // too.
            if (text.TrimStart().StartsWith('=') || text.TrimStart().StartsWith('+') || text.TrimStart().StartsWith('-') || text.TrimStart().StartsWith('@')) text = "'" + text;
            // Every value is quoted and inner quotes are doubled. Commas, and the line breaks that
            // SpotCheck adds, therefore stay inside one cell.
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        })));
    }
}
