using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;

namespace AllaVia.Store;

/// <summary>Detached read model for current usage, including why allowed usage
/// is absent and whether it currently drives availability.</summary>
public sealed record UsageView(
    Guid GageUuid,
    string HumanGageId,
    UsageRevision Current,
    UsageSummary Summary,
    IReadOnlyList<UsageRevision> History,
    IReadOnlyList<UsageCalibrationChoice> BaselineOptions);

internal static class UsageNumbers
{
    internal static decimal Parse(string value, string unit)
    {
        // Null, signs, exponents, group separators and more than six decimals fail the pattern.
        // The 18-digit cap counts digits on both sides of the point.
        if (value is null ||
            !Regex.IsMatch(
                value,
                "^[0-9]+(?:\\.[0-9]{1,6})?$",
                RegexOptions.CultureInvariant) ||
            value.Count(char.IsAsciiDigit) > 18 ||
            !decimal.TryParse(
                value,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var result) ||
            ((unit == "cycles" || unit == "uses") && result != decimal.Truncate(result)))
        {
            throw new InvalidStoreCommandException(
                "Enter a non-negative usage value with at most 18 digits and six " +
                "decimal places. Cycles and uses must be whole numbers.");
        }
        return result;
    }

    /// <summary>
    /// Invariant text without trailing zeros, so 12.500 becomes "12.5" and 7.0 becomes "7". Six
    /// places match what Parse accepts.
    /// </summary>
    internal static string Text(decimal value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);
}
