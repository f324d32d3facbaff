namespace AllaVia.Store;

public sealed record IntervalReference(
    string Kind,
    int IntervalValue,
    string IntervalUnit,
    string Citation,
    string CitationUri,
    string Context);

/// <summary>
/// Recommended calibration intervals from NIST GMP 11 (2019), in months.
/// </summary>
public static class IntervalReferenceCatalog
{
    public const string SourceUri = "https://doi.org/10.6028/NIST.IR.6969-2019";
    public const string SourceContext = "NIST presents this as an initial example for measurement-laboratory standards, not a universal interval. Your shop accepts or changes it.";

    public static IntervalReference? Find(string kind)
    {
        // Both sides are trimmed and compared case-insensitively, so " barometer " finds
        // "Barometer". The first match wins, and null means no entry. kind must not be null, since
        // Trim is called on it.
        return Rows.FirstOrDefault(row => StringComparer.OrdinalIgnoreCase.Equals(row.Kind.Trim(), kind.Trim()));
    }

    /// <summary>
    /// Every entry gets the unit "months" and the shared source link and context. Only the table
    /// label varies within the citation text.
    /// </summary>
    private static IntervalReference Row(string kind, int months, string table)
    {
        return new IntervalReference(
            kind,
            months,
            "months",
            $"NIST Office of Weights and Measures, GMP 11 (2019), {table}, Assignment and Adjustment of Calibration Intervals for Laboratory Standards.",
            SourceUri,
            SourceContext);
    }

    /// <summary>
    /// Kinds must stay distinct, ignoring case and surrounding spaces, or Find never reaches the
    /// later duplicate.
    /// </summary>
    public static IReadOnlyList<IntervalReference> Rows { get; } =
    [
        Row("Balance or mass comparator", 12, "Table 1"),
        Row("Barometer", 12, "Table 4"),
        Row("Hygrometer", 24, "Table 4"),
        Row("Digital thermometer", 12, "Table 4"),
        Row("Data logger (calibration use)", 12, "Table 4"),
        Row("100 ft tape", 60, "Table 5"),
        Row("25 ft / 7 m tape", 60, "Table 5"),
        Row("18 in steel rule", 120, "Table 5"),
    ];
}
