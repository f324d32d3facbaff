using System.Globalization;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using AllaVia.ForeignDb;

namespace AllaVia.Importing;

internal sealed class SourceRow(string area, ImportTableBinding binding, ForeignTransferRow row, List<ImportIssue> issues)
{
    internal string Area => area;
    internal string? Key => Text("key");
    internal ForeignTransferRow Raw => row;
    internal string KeyLabel => Key ?? "(missing source key)";
    internal bool Has(string field) => binding.Fields.ContainsKey(field);
    internal ForeignCell? Cell(string field) => binding.Fields.TryGetValue(field, out var header) ? row.Cells[header] : null;
    /// <summary>
    /// Only text, integer and real cells give text; other kinds read the same as an unbound field.
    /// </summary>
    internal string? Text(string field) => Cell(field) is { Kind: not "null" } cell && cell.Kind is "text" or "integer" or "real" ? cell.Value : null;
    internal decimal? Number(string field)
    {
        var text = Text(field);
        if (string.IsNullOrWhiteSpace(text)) { return null; }
        // decimal.TryParse rounds silently, so a parsed value is only kept if it equals the source
        // digits exactly.
        if (text.Length <= 160
            && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
            && ExactlyRepresentable(text.Trim(), result))
        { return result; }
        Warn("NUMBER_UNMAPPED", $"{field}: the value could not be converted exactly to a supported number. The original value is kept for review.");
        return null;
    }
    private static bool ExactlyRepresentable(string text, decimal value)
    {
        // Plain digits with an optional sign, fraction and exponent; no group separators.
        var parts = Regex.Match(text, @"^([+-]?)(\d*)(?:\.(\d*))?(?:[eE]([+-]?\d+))?$", RegexOptions.CultureInvariant);
        if (!parts.Success) { return false; }
        var digits = parts.Groups[2].Value + parts.Groups[3].Value;
        // Text such as "." or "e5" has no digits.
        if (digits.Length == 0) { return false; }
        var exponent = 0;
        // The exponent is capped at ±1000 so BigInteger.Pow stays small.
        if (parts.Groups[4].Success
            && (!int.TryParse(parts.Groups[4].Value, CultureInfo.InvariantCulture, out exponent) || exponent is < -1000 or > 1000)) { return false; }
        var source = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
        if (parts.Groups[1].Value == "-") { source = -source; }
        var bits = decimal.GetBits(value);
        // The 96-bit mantissa sits in the three low words; bits[3] holds the sign bit and, in bits
        // 16–23, the scale.
        BigInteger converted = (uint)bits[0] + ((BigInteger)(uint)bits[1] << 32) + ((BigInteger)(uint)bits[2] << 64);
        if (bits[3] < 0) { converted = -converted; }
        // For "1.50": digits 150, exponent 0, one fraction of 2, decimal scale 2, so power 0 and
        // 150 == 150.
        var power = exponent - parts.Groups[3].Value.Length + ((bits[3] >> 16) & 0xff);
        return power < 0 ? source == converted * BigInteger.Pow(10, -power) : source * BigInteger.Pow(10, power) == converted;
    }
    internal bool? Boolean(string field)
    {
        var text = Text(field);
        if (string.IsNullOrWhiteSpace(text)) { return null; }
        // Access-style -1 also counts as true; any other spelling is logged and gives null.
        return text switch
        { "false" or "False" or "0" => false, "-1" or "true" or "True" or "1" => true,
          _ => BadBoolean(field) };
    }
    internal int? Precision(string field)
    {
        // A blank value is not an error, but a non-numeric one logs both NUMBER_UNMAPPED and
        // PRECISION_REVIEW.
        if (string.IsNullOrWhiteSpace(Text(field))) { return null; }
        var number = Number(field);
        // 28 is the largest scale a decimal can hold.
        if (number is >= 0 and <= 28 && number == decimal.Truncate(number.Value)) { return (int)number.Value; }
        Warn("PRECISION_REVIEW", $"{field}: a whole number of decimal places from 0 through 28 is required. The original value is kept for review.");
        return null;
    }
    private bool? BadBoolean(string field) { Warn("BOOLEAN_UNMAPPED", $"{field}: the source flag needs review."); return null; }
    internal DateTime? LocalDateTime(string field)
    {
        var text = Text(field);
        if (string.IsNullOrWhiteSpace(text)) { return null; }
        string[] formats = ["yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF"];
        // Exact ISO formats only; the result has Unspecified kind and is never shifted to another
        // time zone.
        if (DateTime.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result)) { return result; }
        Warn("DATE_UNMAPPED", $"{field}: ambiguous/non-ISO date retained for review without timezone conversion."); return null;
    }
    internal DateOnly? Date(string field) => LocalDateTime(field) is { } d ? DateOnly.FromDateTime(d) : null;
    /// <summary>
    /// KeyLabel lets a row without a key still be reported.
    /// </summary>
    internal void Warn(string code, string message) => issues.Add(new ImportIssue(code, area, KeyLabel, message, true));
    internal string RawJson() => JsonSerializer.Serialize(row.Cells);
}
