using System.Security.Cryptography;
using System.Text;

namespace AllaVia.Store;

/// <summary>
/// Checks a file before it becomes an attachment (name, declared type, size and leading bytes) and
/// fingerprints a record's file links so a save can tell whether they changed.
/// </summary>
public static class AttachmentIntake
{
    /// <summary>25 MiB, the largest single file accepted.</summary>
    public const int MaximumBytes = 26_214_400;

    /// <summary>
    /// Validates the file and returns its MIME type. The leading bytes must match the declared
    /// type, so a renamed file of another kind is refused.
    /// </summary>
    public static string Validate(string filename, string? mimeType, byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var mime = ValidateFilename(filename, mimeType);
        if (bytes.Length < 1 || bytes.Length > MaximumBytes)
            throw new InvalidStoreCommandException(filename + " must be between 1 byte and 25 MB.");
        if (!Matches(mime, bytes))
            throw new InvalidStoreCommandException(filename + " does not contain a valid " + Describe(mime) + ". Add a PDF, JPEG, PNG, WebP or GIF.");
        return mime;
    }

    /// <summary>
    /// Validates a filename for the given MIME type and returns the MIME type.
    /// </summary>
    public static string ValidateFilename(string filename, string? mimeType)
    {
        if (string.IsNullOrWhiteSpace(filename) || filename.Length > 255 || filename != filename.Trim()
            || filename.Any(c => char.IsControl(c) || Path.GetInvalidFileNameChars().Contains(c) || c is '/' or '\\' or ':')
            || filename is "." or "..")
            throw new InvalidStoreCommandException("Enter a file name of up to 255 characters without path separators or control characters.");
        var extension = Path.GetExtension(filename).ToLowerInvariant();
        var expected = mimeType switch
        {
            "application/pdf" => new[] { ".pdf" },
            "image/jpeg" => new[] { ".jpg", ".jpeg" },
            "image/png" => new[] { ".png" },
            "image/webp" => new[] { ".webp" },
            "image/gif" => new[] { ".gif" },
            _ => throw new InvalidStoreCommandException(filename + " isn't supported. Add a PDF, JPEG, PNG, WebP or GIF.")
        };
        if (!expected.Contains(extension))
            throw new InvalidStoreCommandException("Keep the " + expected[0] + " extension for " + Describe(mimeType!) + " files.");
        return mimeType!;
    }

    /// <summary>
    /// Fingerprint of a record's links: uppercase hex SHA-256 over each link's revision, attachment
    /// revision and purpose, in ordinal revision order.
    /// </summary>
    public static string Version(IEnumerable<AttachmentLink> links)
    {
        var text = new StringBuilder();
        foreach (var link in links.OrderBy(link => link.RevisionId, StringComparer.Ordinal))
            text.Append(link.RevisionId).Append('\u001f').Append(link.AttachmentRevisionId).Append('\u001f')
                .Append(link.Purpose).Append('\u001e');
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static bool Matches(string mime, byte[] bytes) => mime switch
    {
        "application/pdf" => Starts(bytes, "%PDF-"u8),
        "image/jpeg" => Starts(bytes, [0xFF, 0xD8, 0xFF]),
        "image/png" => Starts(bytes, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]),
        "image/gif" => Starts(bytes, "GIF87a"u8) || Starts(bytes, "GIF89a"u8),
        "image/webp" => bytes.Length >= 12 && Starts(bytes, "RIFF"u8) && bytes.AsSpan(8, 4).SequenceEqual("WEBP"u8),
        _ => false
    };

    private static bool Starts(byte[] bytes, ReadOnlySpan<byte> prefix) => bytes.AsSpan().StartsWith(prefix);

    private static string Describe(string mime) => mime switch
    {
        "application/pdf" => "PDF",
        "image/jpeg" => "JPEG image",
        "image/png" => "PNG image",
        "image/webp" => "WebP image",
        "image/gif" => "GIF image",
        _ => mime
    };
}
