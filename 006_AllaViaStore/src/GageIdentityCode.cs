/*
 * Converts a tool's GUID to and from a label code: GK: followed by 26 Base32 characters. The older
 * allavia:gage: prefix followed by the hyphenated GUID text is also read. Parse trims the
 * input, ignores case in both prefixes, and sorts input into three outcomes: not a code, a valid
 * code, or a malformed code.
 */
namespace AllaVia.Store;

/// <summary>
/// Compact form for QR labels and manual lookup. The old
/// allavia:gage: UUID form is still accepted for already-printed labels.
/// </summary>
public static class GageIdentityCode
{
    public const string CompactPrefix = "GK:";
    public const string LegacyPrefix = "allavia:gage:";
    /// <summary>
    /// Each character carries 5 bits, so a 16-byte GUID of 128 bits needs 26 characters. The last
    /// character holds 3 data bits and 2 zero bits.
    /// </summary>
    public const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The big-endian byte order makes the code follow the GUID's written hex order, and decoding
    /// uses the same order.
    /// </summary>
    public static string Encode(Guid gageUuid) => CompactPrefix +
        EncodeBase32(gageUuid.ToByteArray(bigEndian: true));

    public static Parsed Parse(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            // Blank input is reported as not a code instead of invalid, so it can fall through to
            // other lookups.
            return new Parsed(Kind.None, Guid.Empty);
        }
        string trimmed = input.Trim();
        if (trimmed.StartsWith(CompactPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return TryDecodeBase32(trimmed[CompactPrefix.Length..], out Guid compact)
                ? new Parsed(Kind.Valid, compact)
                : new Parsed(Kind.Invalid, Guid.Empty);
        }
        // Text that starts with allavia: but not the full legacy prefix is reported as Invalid,
        // not None.
        if (trimmed.StartsWith("allavia:", StringComparison.OrdinalIgnoreCase))
        {
            return TryDecodeLegacy(trimmed, out Guid legacy)
                ? new Parsed(Kind.Valid, legacy)
                : new Parsed(Kind.Invalid, Guid.Empty);
        }
        // Any other text, such as a typed register ID, is reported as not a code.
        return new Parsed(Kind.None, Guid.Empty);
    }

    private static string EncodeBase32(ReadOnlySpan<byte> bytes)
    {
        Span<char> encoded = stackalloc char[26];
        int buffer = 0;
        int bits = 0;
        int written = 0;
        foreach (byte value in bytes)
        {
            // High bits shift out of the int, but only the lowest bits+5 are ever read.
            buffer = (buffer << 8) | value;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                encoded[written++] = Alphabet[(buffer >> bits) & 31];
            }
        }
        if (bits > 0)
        {
            // 25 characters use 125 bits, so the remaining 3 bits are shifted left by 2 to fill
            // the last character.
            encoded[written++] = Alphabet[(buffer << (5 - bits)) & 31];
        }
        if (written != 26)
        {
            throw new InvalidOperationException("A gage id encodes to 26 Base32 characters.");
        }
        return new string(encoded);
    }

    private static bool TryDecodeBase32(string body, out Guid gageUuid)
    {
        gageUuid = Guid.Empty;
        if (body.Length != 26)
        {
            return false;
        }
        Span<byte> decoded = stackalloc byte[16];
        int buffer = 0;
        int bits = 0;
        int written = 0;
        for (int index = 0; index < body.Length; index++)
        {
            char value = body[index];
            if (value is >= 'a' and <= 'z')
            {
                // ASCII lowercase letters are folded to uppercase, so codes read back in either
                // case.
                value = (char)(value - 32);
            }
            int symbol = Alphabet.IndexOf(value);
            if (symbol < 0)
            {
                return false;
            }
            // 130 bits are encoded; round-trip encoding rejects non-canonical unused bits.
            if (index == body.Length - 1 && (symbol & 0b11) != 0)
            {
                return false;
            }
            buffer = (buffer << 5) | symbol;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                decoded[written++] = (byte)((buffer >> bits) & 0xff);
            }
        }
        // 26 symbols give 130 bits: 16 full bytes and exactly 2 leftover padding bits.
        if (written != 16 || bits != 2)
        {
            return false;
        }
        gageUuid = new Guid(decoded, bigEndian: true);
        return true;
    }

    private static bool TryDecodeLegacy(string trimmed, out Guid gageUuid)
    {
        gageUuid = Guid.Empty;
        if (!trimmed.StartsWith(LegacyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string body = trimmed[LegacyPrefix.Length..];
        // The body must be the 36-character hyphenated D form with nothing around it.
        if (body.Length != 36 || !Guid.TryParseExact(body, "D", out Guid parsed))
        {
            return false;
        }
        // The body must match its own canonical D text, apart from letter case.
        if (!body.Equals(parsed.ToString("D"), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        gageUuid = parsed;
        return true;
    }

    /// <summary>
    /// Invalid means a code prefix was found but the rest did not decode. Any result other than
    /// Valid carries Guid.Empty.
    /// </summary>
    public enum Kind { None, Valid, Invalid }

    public readonly record struct Parsed(Kind Kind, Guid GageUuid);
}
