/*
 * Holds the inputs and views used by manager approvals, plus a formatter that turns a user pattern
 * into document numbers. NumberingPattern expands escapes and date codes once into a fixed
 * template and records where the digit and letter slots fall. Format then writes a sequence value
 * into those slots and throws rather than return a number that does not fit.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Restriction is left out of the serialized JSON when it is null.
/// </summary>
public sealed record ApprovalProposalInput(
    Guid RequestId,
    string Kind,
    string CalibrationRevisionId,
    string GageRevisionId,
    string Reason,
    string TargetStatus,
    DateOnly EffectiveOn,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    RestrictedUseInput? Restriction = null);

public sealed record ApprovalHistoryView(
    ManagerApprovalRequest Request,
    ManagerApprovalDecision? Decision,
    bool MatchesCurrentEvidence);

public sealed record OpenCalibrationReleaseReview(
    ManagerApprovalRequest Request,
    string ReviewHash);

internal sealed class NumberingPattern
{
    /// <summary>
    /// Longer codes come first because FirstOrDefault takes the first match, so "yyyy" is not read
    /// as "yy" twice.
    /// </summary>
    private static readonly string[] DateCodes = ["yyyy", "mmm", "ddd", "yy", "mm", "dd"];
    private readonly char[] template;
    /// <summary>
    /// Positions index the expanded template, not the raw pattern, so date text and escapes before
    /// a slot shift it; the base is 10 for # and 26 for ?.
    /// </summary>
    private readonly List<(int Index, int Base)> slots = [];
    private readonly bool includesLetters;

    internal NumberingPattern(string pattern, DateOnly date)
    {
        if (pattern.Length is < 1 or > 80 || pattern.EnumerateRunes()
            .Any(r => System.Text.Rune.GetUnicodeCategory(r) is
                System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format))
            throw new InvalidStoreCommandException(
                "Number pattern must be 1–80 characters without control or invisible formatting characters.");
        StringBuilder output = new();
        for (int index = 0; index < pattern.Length;)
        {
            char character = pattern[index];
            if (character == '\\')
            {
                if (++index == pattern.Length)
                    throw new InvalidStoreCommandException("A backslash must be followed by the character to print literally.");
                output.Append(pattern[index++]);
            }
            else if (character is '#' or '?')
            {
                slots.Add((output.Length, character == '#' ? 10 : 26));
                includesLetters |= character == '?';
                output.Append(character);
                index++;
            }
            else
            {
                string? token = DateCodes.FirstOrDefault(
                    token => pattern.AsSpan(index).StartsWith(token, StringComparison.OrdinalIgnoreCase));
                if (token is not null)
                {
                    // Only the month codes are uppercased, because lowercase mm means minutes in
                    // .NET formats; ddd gives the abbreviated day name, in invariant culture.
                    output.Append(date.ToString(token switch
                    {
                        "mmm" => "MMM",
                        "mm" => "MM",
                        _ => token
                    }, System.Globalization.CultureInfo.InvariantCulture));
                    index += token.Length;
                }
                else
                {
                    output.Append(character);
                    index++;
                }
            }
        }

        if (slots.Count == 0)
            throw new InvalidStoreCommandException("Include at least one # digit or ? letter in the number pattern.");
        template = output.ToString().ToCharArray();
    }

    internal string Format(long next, string label)
    {
        if (next < 1 || next == long.MaxValue)
            throw new InvalidStoreCommandException($"The {label} number sequence is exhausted. No number was allocated.");
        // With any letter slot the sequence starts at zero, so 1 gives "A0" for "?#"; digit-only
        // patterns use next as is, so "##" starts at 01.
        long value = includesLetters ? next - 1 : next;
        var characters = (char[])template.Clone();
        // Slots fill right to left as a mixed-radix number: for "?#" and next 12, value 11 puts 1
        // in the digit slot and carries 1 into the letter, giving "B1".
        for (int index = slots.Count - 1; index >= 0; index--)
        {
            (int position, int capacity) = slots[index];
            characters[position] = (char)((capacity == 26 ? 'A' : '0') + value % capacity);
            value /= capacity;
        }
        // A leftover carry means the value needs more slots: "##" with next 100 leaves 1 and
        // throws instead of wrapping to 00.
        if (value != 0)
            throw new InvalidStoreCommandException(
                $"The {label} number pattern is exhausted. Add a digit or letter, or choose a different pattern; no number was allocated.");
        return new string(characters);
    }
}
