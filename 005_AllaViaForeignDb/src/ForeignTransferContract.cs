using System.Buffers.Binary;
using System.Text;

namespace AllaVia.ForeignDb;

public sealed record ForeignTransferSnapshot(
    ForeignDatabaseInspection Inspection,
    IReadOnlyDictionary<string, IReadOnlyList<ForeignTransferRow>> Tables,
    IReadOnlyDictionary<string, ForeignSourceFingerprint> Source);

public sealed record ForeignTransferRow(
    IReadOnlyDictionary<string, ForeignCell> Cells);

public sealed record ForeignCell(string Kind, string? Value)
{
    /// <summary>
    /// Integer and real payloads must hold at least 8 little-endian bytes, and any kind code above
    /// 3 falls back to blob.
    /// </summary>
    internal static ForeignCell FromBytes(byte kind, byte[] bytes) => kind switch
    {
        0 => new("null", null),
        1 => new("integer", BinaryPrimitives.ReadInt64LittleEndian(bytes).ToString(System.Globalization.CultureInfo.InvariantCulture)),
        2 => new("real", BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(bytes)).ToString("R", System.Globalization.CultureInfo.InvariantCulture)),
        3 => DecodeText(bytes),
        _ => new("blob", Convert.ToBase64String(bytes))
    };

    // User text is exact bytes, so surrounding spaces and controls are meaningful.
    private static ForeignCell DecodeText(byte[] bytes)
    {
        // A strict decoder throws instead of substituting U+FFFD, so bad bytes survive intact as
        // base64 "invalid-text".
        try { return new("text", new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes)); }
        catch (DecoderFallbackException) { return new("invalid-text", Convert.ToBase64String(bytes)); }
    }
}

// Read all data before verifying that neither the database nor its complete file family changed
// Foreign transfer may use an open WAL, but every cell value is preserved in canonical form
internal sealed class SourceSnapshot
{
    internal static readonly string[] SidecarSuffixes = ["-wal", "-shm", "-journal"];

    private SourceSnapshot(
        IReadOnlyDictionary<string, SourceFileFingerprint> files,
        IReadOnlyList<string> directoryListing)
    {
        Files = files;
        DirectoryListing = directoryListing;
    }

    internal IReadOnlyDictionary<string, SourceFileFingerprint> Files { get; }

    internal IReadOnlyList<string> DirectoryListing { get; }

    internal static SourceSnapshot Capture(string sourcePath)
    {
        // The main file is keyed by the empty suffix and must exist, because Fingerprint throws
        // otherwise.
        var files = new Dictionary<string, SourceFileFingerprint>(StringComparer.Ordinal)
        {
            [string.Empty] = Fingerprint(sourcePath)
        };
        foreach (var suffix in SidecarSuffixes)
        {
            var path = sourcePath + suffix;
            // A sidecar that appears or vanishes between captures changes the key count, so it
            // counts as a change.
            if (File.Exists(path)) files[suffix] = Fingerprint(path);
        }
        var directory = Path.GetDirectoryName(sourcePath)!;
        // The D:/F: prefix tells a folder from a file of the same name, and ordinal sorting makes
        // the comparison independent of enumeration order.
        var listing = Directory.EnumerateFileSystemEntries(directory)
            .Select(path => (Directory.Exists(path) ? "D:" : "F:") + Path.GetFileName(path))
            .Order(StringComparer.Ordinal).ToArray();
        return new(files, listing);
    }

    internal bool HasSameSourceState(SourceSnapshot other)
    {
        if (!DirectoryListing.SequenceEqual(other.DirectoryListing, StringComparer.Ordinal)) return false;
        if (Files.Count != other.Files.Count) return false;
        foreach (var (suffix, fingerprint) in Files)
            if (!other.Files.TryGetValue(suffix, out var after) || fingerprint != after) return false;
        return true;
    }

    internal static SourceFileFingerprint Fingerprint(string path)
    {
        // Sharing read, write and delete lets hashing run while SQLite holds the file open.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan);
        var hash = System.Security.Cryptography.SHA256.HashData(stream);
        return new(stream.Length, Convert.ToHexString(hash));
    }
}

internal sealed record SourceFileFingerprint(long Length, string Sha256);
