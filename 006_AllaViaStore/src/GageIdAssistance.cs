/*
 * Suggests the next identifier for a new tool by splitting every register ID into a text prefix
 * and a trailing number, then grouping IDs into series. A series is keyed by prefix, and
 * zero-padded series are also keyed by digit width. Calculate works from a chosen source tool and
 * may prefill a suggestion. Without one, every series is tried and an answer comes back only when
 * exactly one qualifies. Date-like IDs, IDs already in use and series without three consecutive
 * numbers still get a candidate but no prefill.
 */
namespace AllaVia.Store;

using System.Numerics;
using System.Text.RegularExpressions;

/// <summary>Suggestions for the register's free-text identifier. They are not identity.</summary>
public sealed record GageIdAssistance(
    string? SourceHumanGageId,
    string? PrefillCandidate,
    string? PossibleCandidate,
    IReadOnlyList<string> LastIds,
    bool HasSequentialEvidence,
    string Explanation);

/// <summary>Branch-aware, advisory ID assistance. Every ID stays exactly as entered.</summary>
public static partial class GageIdAssistant
{
    public static GageIdAssistance Calculate(
        IReadOnlyList<GageRegisterRow> rows,
        Guid? sourceGageUuid,
        DateOnly currentDate)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // SingleOrDefault throws if two rows share the same UUID.
        var source = sourceGageUuid is null
            ? null
            : rows.SingleOrDefault(row => row.GageUuid == sourceGageUuid);
        if (sourceGageUuid is not null && source is null)
        {
            throw new InvalidStoreCommandException($"Gage '{sourceGageUuid:D}' does not exist.");
        }
        if (source is null)
        {
            return CalculateWithoutSource(rows, currentDate);
        }
        var parsed = Parse(source.HumanGageId);
        if (parsed is null)
        {
            // Ordinal descending order compares text, not numbers, so "T-9" sorts above "T-10".
            var lastIds = rows.Where(row => StringComparer.Ordinal.Equals(row.Kind, source.Kind))
                .OrderByDescending(row => row.HumanGageId, StringComparer.Ordinal)
                .Select(row => row.HumanGageId)
                .Distinct(StringComparer.Ordinal)
                .Take(5)
                .ToArray();
            return new GageIdAssistance(
                source.HumanGageId,
                null,
                null,
                lastIds,
                false,
                "This ID has no trailing number to calculate. Related IDs are shown so you can follow the labels your shop already uses.");
        }
        // Only a chosen source may produce a prefill; the no-source path always passes false.
        return CalculateForBranch(rows, parsed, currentDate, true);
    }

    private static GageIdAssistance CalculateWithoutSource(
        IReadOnlyList<GageRegisterRow> rows, DateOnly currentDate)
    {
        // Never guess between established series: suggest only when exactly one branch
        // has sequential evidence and a free candidate.
        GageIdAssistance[] choices = rows.Select(row => Parse(row.HumanGageId))
            .OfType<ParsedId>()
            .ToArray()
            .GroupBy(BranchKey)
            .Select(group => CalculateForBranch(
                rows, group.OrderByDescending(row => row.Number).First(), currentDate, false))
            .Where(result => result.HasSequentialEvidence && result.PossibleCandidate is not null)
            .ToArray();
        if (choices.Length == 1)
        {
            // The calculated candidate is kept, but no source is reported because none was chosen.
            return choices[0] with
            {
                SourceHumanGageId = null,
                Explanation = "One established series was found. Choose the calculated ID only if this gage belongs in that series.",
            };
        }
        return new GageIdAssistance(
            null,
            null,
            null,
            rows.OrderByDescending(row => row.HumanGageId, StringComparer.Ordinal)
                .Select(row => row.HumanGageId)
                .Distinct(StringComparer.Ordinal)
                .Take(5)
                .ToArray(),
            false,
            rows.Count == 0
                ? "No IDs exist yet. Use the identifier your shop will put on the tool and its certificates."
                : "No single series was selected. Recent/high IDs are shown so you can follow your shop's labels.");
    }

    private static GageIdAssistance CalculateForBranch(
        IReadOnlyList<GageRegisterRow> rows,
        ParsedId source,
        DateOnly currentDate,
        bool allowPrefill)
    {
        // The source always comes from rows, so branch contains at least the source and Max never
        // sees an empty set.
        ParsedId[] branch = rows.Select(row => Parse(row.HumanGageId))
            .OfType<ParsedId>()
            .Where(row => SameBranch(source, row))
            .ToArray();
        BigInteger max = branch.Max(row => row.Number);
        var have = branch.Select(row => row.Number).ToHashSet();
        // With T-007, T-008 and T-009, max is 9 and 8 and 7 are present, so sequence is true and
        // next is 10.
        bool sequence = max >= 2 && have.Contains(max - 1) && have.Contains(max - 2);
        BigInteger next = max + 1;
        // Padding keeps the source width: from T-099 the next value 100 fills all three digits and
        // gives T-100.
        string nextDigits = source.IsPadded
            ? next.ToString().PadLeft(source.Digits.Length, '0')
            : next.ToString();
        string? candidate = $"{source.Prefix}{nextDigits}";
        // A collision can only come from a different series; for example, T-100 is unpadded and
        // belongs to the natural T- series, not the padded one.
        if (rows.Any(row => StringComparer.Ordinal.Equals(row.HumanGageId, candidate)))
        {
            candidate = null;
        }

        bool dateShaped = IsDateShaped(source, currentDate.Year);
        // A null candidate also leaves prefill null, because prefill can only ever be the
        // candidate.
        string? prefill = allowPrefill && sequence && !dateShaped ? candidate : null;
        string explanation = candidate is null
            ? "The calculated value is already used in another presentation branch. Enter an ID after reviewing the IDs below."
            : dateShaped
                ? "The suffix or prefix looks date-shaped, so the calculated value is offered only as a choice."
                : sequence
                    ? "The preceding three values establish a sequence in this same padded or natural presentation."
                    : "A next value can be calculated, but the register does not yet show three consecutive values in this presentation.";

        // Duplicate IDs are collapsed, and the list is ordered numerically within the series
        // rather than as text.
        return new GageIdAssistance(
            source.Value,
            prefill,
            candidate,
            branch.OrderByDescending(row => row.Number).ThenByDescending(row => row.Value, StringComparer.Ordinal)
                .Select(row => row.Value)
                .Distinct(StringComparer.Ordinal)
                .Take(5)
                .ToArray(),
            sequence,
            explanation);
    }

    /// <summary>
    /// The lazy prefix lets the digit group take the whole trailing run, so A12 splits into A and
    /// 12, while A12B does not match.
    /// </summary>
    [GeneratedRegex("^(.*?)(\\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingDigits();

    [GeneratedRegex("(?:^|\\D)(19\\d{2}|20\\d{2})\\D*$", RegexOptions.CultureInvariant)]
    private static partial Regex YearAtEndOfPrefix();

    private sealed record ParsedId(string Value, string Prefix, string Digits, BigInteger Number)
    {
        /// <summary>
        /// A single 0 counts as natural, and 07 and 7 fall into different series.
        /// </summary>
        internal bool IsPadded => Digits.Length > 1 && Digits[0] == '0';
    }

    private static ParsedId? Parse(string value)
    {
        Match match = TrailingDigits().Match(value);
        // BigInteger keeps long digit runs from overflowing; a run that fails to parse is treated
        // like an ID without a number.
        return match.Success && BigInteger.TryParse(match.Groups[2].Value, out BigInteger number)
            ? new ParsedId(value, match.Groups[1].Value, match.Groups[2].Value, number)
            : null;
    }

    /// <summary>
    /// NUL separators keep the prefix text from merging with the tag or the width. Only padded
    /// series include the digit count.
    /// </summary>
    private static string BranchKey(ParsedId value) => value.IsPadded
        ? $"P\0{value.Prefix}\0{value.Digits.Length}"
        : $"N\0{value.Prefix}";

    private static bool SameBranch(ParsedId source, ParsedId? candidate) => candidate is not null
        && StringComparer.Ordinal.Equals(BranchKey(source), BranchKey(candidate));

    private static bool IsDateShaped(ParsedId source, int currentYear)
    {
        // A four-digit number from 1900 to 2099 always counts as a year. A prefix ending in a 19xx
        // or 20xx year counts only if that year differs from currentYear.
        if (source.Digits.Length == 4 && source.Number >= 1900 && source.Number <= 2099)
        {
            return true;
        }
        Match match = YearAtEndOfPrefix().Match(source.Prefix);
        return match.Success
            && int.TryParse(match.Groups[1].Value, out int year)
            && year != currentYear;
    }
}
