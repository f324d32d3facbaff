using System.Text;

namespace AllaVia.Importing;

/// <summary>The fixed settings values a spreadsheet profile starts from.</summary>
public static class SpreadsheetImport
{
    public const string DateOrderAsk = "ask";
    public const string WeeksIntervalUnit = "weeks";
    /// <summary>No default status chosen: blank statuses stay flagged.</summary>
    public const string? DefaultStatusNone = null;
}

/// <summary>
/// The gage fields a spreadsheet column can fill, their labels, and the header texts that suggest
/// each field.
/// </summary>
public static class SpreadsheetFields
{
    /// <summary>Field key -> label, in the order the import template lists them.</summary>
    public static IReadOnlyDictionary<string, string> Labels { get; } = new Dictionary<string, string>
    {
        ["HumanGageId"] = "Gage ID",
        ["Description"] = "Description",
        ["SerialNumber"] = "Serial number",
        ["Model"] = "Model",
        ["Manufacturer"] = "Manufacturer",
        ["StorageLocation"] = "Storage location",
        ["Department"] = "Department",
        ["Owner"] = "Owner",
        ["Calibrator"] = "Calibrator",
        ["CalibrationSource"] = "Calibration source",
        ["MeasurementUnit"] = "Measurement unit",
        ["Resolution"] = "Resolution",
        ["Range"] = "Range",
        ["Status"] = "Status",
        ["CalibrationInterval"] = "Calibration interval",
        ["LastCalibrationDate"] = "Last calibration date",
        ["NextDueDate"] = "Next due date",
        ["Notes"] = "Notes",
    };

    /// <summary>Header key -> field key. Every label is also a suggestion for its own field.</summary>
    private static readonly Dictionary<string, string> Suggestions = BuildSuggestions();

    private static Dictionary<string, string> BuildSuggestions()
    {
        var suggestions = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (field, label) in Labels) suggestions[HeaderKey(label)] = field;
        foreach (var (field, headers) in new[]
        {
            ("HumanGageId", "gage|gauge|gage no|gage number|gauge id|gauge no|gauge number|id|tool id|instrument id"),
            ("Description", "desc|name|gage description|gage name|instrument|tool"),
            ("SerialNumber", "serial|serial no|s n|sn"),
            ("Model", "model number|model no"),
            ("Manufacturer", "mfr|mfg|make|brand"),
            ("StorageLocation", "location|storage|stored"),
            ("Department", "dept"),
            ("Owner", "assigned to|user|responsible"),
            ("Calibrator", "calibrated by|cal vendor|calibration vendor|vendor|technician"),
            ("CalibrationSource", "cal source|internal external|in house external"),
            ("MeasurementUnit", "unit|units|uom"),
            ("Resolution", "graduation"),
            ("Range", "capacity|measuring range"),
            ("CalibrationInterval", "interval|cal interval|frequency|cal frequency|every"),
            ("LastCalibrationDate", "last calibration|last calibrated|last cal|last cal date|calibration date|cal date|date calibrated"),
            ("NextDueDate", "next due|due|due date|next calibration|next cal|cal due|next cal date"),
            ("Notes", "note|comments|comment|remarks"),
        })
            foreach (var header in headers.Split('|')) suggestions[header] = field;
        return suggestions;
    }

    /// <summary>
    /// Lower-cases the text and turns every run of characters other than letters and digits into
    /// one space, so "S/N" gives "s n" and " Out-of-Service " gives "out of service".
    /// </summary>
    public static string HeaderKey(string text)
    {
        var key = new StringBuilder(text.Length);
        foreach (var c in text.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c)) key.Append(c);
            else if (key.Length > 0 && key[^1] != ' ') key.Append(' ');
        }
        return key.ToString().TrimEnd();
    }

    /// <summary>The field a header text suggests, or null when it names none.</summary>
    public static string? Suggest(string text) => Suggestions.GetValueOrDefault(HeaderKey(text));

    /// <summary>
    /// The sheet's columns that carry header text between headerStart and headerEnd (1-based row
    /// numbers). A header spread over several rows joins its distinct texts with a space.
    /// </summary>
    public static SpreadsheetColumn[] Columns(SpreadsheetSheet sheet, int headerStart, int headerEnd) =>
        sheet.Rows.Where(row => row.Number >= headerStart && row.Number <= headerEnd)
            .SelectMany(row => row.Cells)
            .Where(cell => !string.IsNullOrWhiteSpace(cell.Text))
            .GroupBy(cell => cell.Column)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var header = string.Join(" ", group.Select(cell => cell.Text.Trim()).Distinct());
                var field = Suggest(header);
                return new SpreadsheetColumn(group.Key, header, field ?? "", field is null ? 0 : 1);
            })
            .ToArray();
}
