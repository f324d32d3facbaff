namespace AllaVia.Importing;

/// <summary>One distinct source code of a code map, how often it is used, and its reviewed meaning (null when unmapped).</summary>
public sealed record ImportCodeValue(string Map, string Code, int Count, string? Meaning);

/// <summary>A reviewer's meaning for one source code; a blank meaning leaves the code unresolved.</summary>
public sealed record ImportCodeDecision(string Map, string Code, string? Meaning);

/// <summary>Reads and applies the profile's code maps: PointKinds, StatusMeanings, Outcomes and IntervalUnits.</summary>
public static class ImportCodeReview
{
    public static IReadOnlyDictionary<string, string> Values(ImportProfile profile, string map) => map switch
    {
        "PointKinds" => profile.PointKinds,
        "StatusMeanings" => profile.StatusMeanings,
        "Outcomes" => profile.Outcomes,
        "IntervalUnits" => profile.IntervalUnits,
        _ => throw new ImportValidationException("Choose a supported code category.")
    };

    /// <summary>Returns a copy of the profile with each decision written into its code map.</summary>
    public static ImportProfile Apply(ImportProfile profile, IReadOnlyList<ImportCodeDecision> decisions)
    {
        var maps = new[] { "PointKinds", "StatusMeanings", "Outcomes", "IntervalUnits" }.ToDictionary(
            map => map, map => new Dictionary<string, string>(Values(profile, map), StringComparer.Ordinal), StringComparer.Ordinal);
        foreach (var decision in decisions)
        {
            var codes = maps.GetValueOrDefault(decision.Map) ?? throw new ImportValidationException("Choose a supported code category.");
            if (string.IsNullOrWhiteSpace(decision.Meaning)) codes.Remove(decision.Code);
            else codes[decision.Code] = decision.Meaning;
        }
        return profile with
        {
            PointKinds = maps["PointKinds"], StatusMeanings = maps["StatusMeanings"],
            Outcomes = maps["Outcomes"], IntervalUnits = maps["IntervalUnits"]
        };
    }
}
