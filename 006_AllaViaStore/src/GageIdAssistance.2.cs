using System.Numerics;
using System.Text.RegularExpressions;

namespace AllaVia.Store;

public sealed record GageIdAssistance(
    string? SourceHumanGageId,
    string? PrefillCandidate,
    string? PossibleCandidate,
    IReadOnlyList<string> LastIds,
    bool HasSequentialEvidence,
    string Explanation);

/// <summary>Deterministic suggestion logic. It never changes a row and never invents a family.</summary>
public static partial class GageIdAssistant
{
    public static GageIdAssistance Calculate(IReadOnlyList<GageRegisterRow> rows, Guid? sourceGageUuid, DateOnly currentDate)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // SingleOrDefault throws if two rows share the same GageUuid, so duplicate UUIDs fail here
        // instead of picking one.
        var source = sourceGageUuid is null ? null : rows.SingleOrDefault(row => row.GageUuid == sourceGageUuid.Value);
        if (sourceGageUuid is not null && source is null)
        {
            throw new InvalidStoreCommandException($"Gage '{sourceGageUuid:D}' does not exist.");
        }

        if (source is null)
        {
            return CalculateWithoutSource(rows, currentDate);
        }

        var parsedSource = Parse(source.HumanGageId);
        if (parsedSource is null)
        {
            // A source ID with no trailing digits gets no candidate. It shows up to five distinct
            // IDs of the same Kind, highest ordinal first.
            var related = rows
                .Where(row => StringComparer.Ordinal.Equals(row.Kind, source.Kind))
                .OrderByDescending(row => row.HumanGageId, StringComparer.Ordinal)
                .Select(row => row.HumanGageId)
                .Distinct(StringComparer.Ordinal)
                .Take(5)
                .ToArray();
            return new GageIdAssistance(
                source.HumanGageId,
                null,
                null,
                related,
                false,
                "This ID has no trailing number to calculate. Related IDs are shown so you can follow the labels your shop already uses.");
        }

        return CalculateForBranch(rows, parsedSource, currentDate, allowPrefill: true);
    }

    private static GageIdAssistance CalculateWithoutSource(IReadOnlyList<GageRegisterRow> rows, DateOnly currentDate)
    {
        var candidates = rows
            .Select(row => Parse(row.HumanGageId))
            .Where(row => row is not null).Cast<ParsedId>()
            .GroupBy(BranchKey)
            .Select(group =>
            {
                // The highest-numbered ID stands for its branch. Without a source, allowPrefill is
                // false, so nothing is prefilled.
                var representative = group.OrderByDescending(row => row.Number).First();
                return CalculateForBranch(rows, representative, currentDate, allowPrefill: false);
            })
            .Where(result => result.HasSequentialEvidence && result.PossibleCandidate is not null)
            .ToArray();
        // A choice is offered only when exactly one branch has evidence. Zero or several such
        // branches fall back to the recent-ID list.
        if (candidates.Length == 1)
        {
            return candidates[0] with { SourceHumanGageId = null, Explanation = "One established series was found. Choose the calculated ID only if this gage belongs in that series." };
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

    private static GageIdAssistance CalculateForBranch(IReadOnlyList<GageRegisterRow> rows, ParsedId source, DateOnly currentDate, bool allowPrefill)
    {
        var branch = rows
            .Select(row => Parse(row.HumanGageId))
            .Where(row => row is not null && SameBranch(source, row)).Cast<ParsedId>()
            .ToArray();
        // The branch always contains the source, which came from rows, so Max never sees an empty
        // sequence.
        var maximum = branch.Max(row => row.Number);
        var values = branch.Select(row => row.Number).ToHashSet();
        // Needs max, max-1 and max-2 in this branch. For example, CAL-007, CAL-008 and CAL-009
        // give evidence, and the next ID is CAL-010.
        var hasSequentialEvidence = maximum >= 2 && values.Contains(maximum - 1) && values.Contains(maximum - 2);
        var nextNumber = maximum + 1;
        // PadLeft never truncates, so "099" becomes "100".
        var nextDigits = source.IsPadded ? nextNumber.ToString().PadLeft(source.Digits.Length, '0') : nextNumber.ToString();
        var candidate = source.Prefix + nextDigits;
        // Checked against all rows because the result can leave its branch. Padded "A-09" yields
        // "A-10", which may already exist in the natural branch.
        if (rows.Any(row => StringComparer.Ordinal.Equals(row.HumanGageId, candidate)))
        {
            candidate = null;
        }

        var dateShaped = IsDateShaped(source, currentDate.Year);
        // Prefill requires a source, sequential evidence, no date shape and an unused candidate.
        var prefill = allowPrefill && hasSequentialEvidence && !dateShaped ? candidate : null;
        var explanation = candidate is null
            ? "The calculated value is already used in another presentation branch. Enter an ID after reviewing the IDs below."
            : dateShaped
                ? "The suffix or prefix looks date-shaped, so the calculated value is offered only as a choice."
                : hasSequentialEvidence
                    ? "The preceding three values establish a sequence in this same padded or natural presentation."
                    : "A next value can be calculated, but the register does not yet show three consecutive values in this presentation.";

        var idsToShow = branch
            .OrderByDescending(row => row.Number)
            .ThenByDescending(row => row.Value, StringComparer.Ordinal)
            .Select(row => row.Value)
            .Distinct(StringComparer.Ordinal)
            .Take(5)
            .ToArray();
        return new GageIdAssistance(source.Value, prefill, candidate, idsToShow, hasSequentialEvidence, explanation);
    }

    private static ParsedId? Parse(string value)
    {
        var match = TrailingDigits().Match(value);
        // BigInteger keeps long digit runs from overflowing.
        if (match.Success && BigInteger.TryParse(match.Groups[2].Value, out var number))
        {
            return new ParsedId(value, match.Groups[1].Value, match.Groups[2].Value, number);
        }

        return null;
    }

    private sealed record ParsedId(string Value, string Prefix, string Digits, BigInteger Number)
    {
        /// <summary>
        /// "0" alone is natural. "010" is padded.
        /// </summary>
        internal bool IsPadded => Digits.Length > 1 && Digits[0] == '0';
    }


    /// <summary>
    /// The lazy prefix sends every trailing digit to group 2, so "AB12" splits into "AB" and "12".
    /// </summary>
    [GeneratedRegex("^(.*?)(\\d+)$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingDigits();

    [GeneratedRegex("(?:^|\\D)(19\\d{2}|20\\d{2})\\D*$", RegexOptions.CultureInvariant)]
    private static partial Regex YearAtEndOfPrefix();

    /// <summary>
    /// Padded IDs group by prefix and width, natural IDs by prefix only. This keeps "G-007" and
    /// "G-7" in separate branches. The \0 separators stop a prefix from running into the width.
    /// </summary>
    private static string BranchKey(ParsedId value) => value.IsPadded ? $"P\0{value.Prefix}\0{value.Digits.Length}" : $"N\0{value.Prefix}";
    private static bool SameBranch(ParsedId source, ParsedId candidate) =>
        candidate is not null && StringComparer.Ordinal.Equals(BranchKey(source), BranchKey(candidate));

    private static bool IsDateShaped(ParsedId source, int currentYear)
    {
        // A four-digit suffix from 1900 to 2099 counts as a year.
        if (source.Digits.Length == 4 && source.Number >= 1900 && source.Number <= 2099)
        {
            return true;
        }

        var yearAtEnd = YearAtEndOfPrefix().Match(source.Prefix);
        // A prefix year equal to the current year does not count as date-shaped.
        return yearAtEnd.Success && int.TryParse(yearAtEnd.Groups[1].Value, out var year) && year != currentYear;
    }
}
