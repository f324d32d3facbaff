/*
 * Turns a user's selection of copied attachment files into checked, hashed proofs and, for
 * acceptable files, their bytes and MIME type. Resolve confines each relative path to a local root
 * folder free of links. Read applies Resolve to each selection, enforces per-area size limits and
 * a 100 MiB batch total, and records a state string for each file instead of failing on unreadable
 * or unsupported content. Verify reruns Read later and compares the sorted proofs with those taken
 * at review, turning any difference or read failure into ImportFilesChangedException.
 */
using System.Security.Cryptography;
namespace AllaVia.Importing;
internal sealed record SelectedImportFile(ImportFileProof Proof, string? MimeType, byte[]? Bytes);
public static class ImportFiles
{
    /// <summary>
    /// Returns the full path of a relative file under root, or throws ArgumentException; every
    /// check runs before any file is opened.
    /// </summary>
    public static string Resolve(string root, string relative)
    {
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal) ||
            (new DriveInfo(Path.GetPathRoot(root)!).DriveType == DriveType.Network))
            throw new ArgumentException("Choose an explicitly copied local attachment folder, not a network location.");
        // Backslashes become slashes so components split the same way under either separator; any
        // colon is refused.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') ||
            relative.Replace('\\', '/').Split('/').Any(UnsafeComponent))
            throw new ArgumentException("Select an exact relative file inside the copied attachment folder; absolute paths and parent segments are refused.");
        var base_ = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var path = Path.GetFullPath(Path.Combine(base_, relative));
        // Second guard after normalisation: the full path must start with root plus a separator,
        // so a sibling such as C:\data2 does not pass for root C:\data; case is ignored.
        if (!path.StartsWith(Path.EndsInDirectorySeparator(base_) ? base_ : base_ + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The attachment must stay inside its selected copy folder.");
        // Walks from the file up through every existing ancestor to the volume root, including
        // folders above root, and refuses any reparse point such as a symbolic link or junction.
        for (string? probe = path; probe is not null; probe = Path.GetDirectoryName(probe))
            if ((File.Exists(probe) || Directory.Exists(probe)) && File.GetAttributes(probe).HasFlag(FileAttributes.ReparsePoint))
                throw new ArgumentException("Copy attachments into an ordinary local folder without symbolic links or junctions.");
        return path;
    }

    private static bool UnsafeComponent(string part)
    {
        // Empty parts come from doubled or trailing slashes; parts ending in a space or dot are
        // refused too.
        if (part is ".." or "." or "" || part.EndsWith(' ') || part.EndsWith('.') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || part.Any(char.IsControl)) return true;
        // Only the text before the first dot counts, so "con.txt" and "COM1.log" are refused just
        // like CON and COM1.
        var name = part.Split('.')[0].ToUpperInvariant();
        return name is "CON" or "PRN" or "AUX" or "NUL" ||
            (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && "123456789¹²³".Contains(name[3]));
    }

    /// <summary>
    /// Keyed by (SourceArea, SourceKey), with one entry per selection. The proof state is ready,
    /// outside-size-limit, outside-photo-size-limit-2-MiB, photo-requires-image,
    /// unsupported-content or unavailable; bytes and MIME are set only when the state is ready.
    /// </summary>
    internal static Dictionary<(string, string), SelectedImportFile> Read(string root, IReadOnlyList<ImportFileSelection> selections)
    {
        var files = new Dictionary<(string, string), SelectedImportFile>();
        long batchLength = 0;
        foreach (var choice in selections)
        {
            if (choice is null || choice.SourceArea is not ("files" or "procedures" or "gages") ||
                string.IsNullOrWhiteSpace(choice.SourceKey) ||
                files.ContainsKey((choice.SourceArea, choice.SourceKey)))
                throw new ArgumentException("Choose at most one copied file per source attachment.");
            // Checked inside the loop, so an empty selection list returns an empty dictionary even
            // without a root.
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("Choose the copied attachment folder first.");
            var path = Resolve(root, choice.RelativePath);
            static ImportFileProof signal(string state, long length, string? hash, ImportFileSelection choice) =>
                new(choice.SourceKey, choice.RelativePath, state, length, hash, choice.SourceArea);
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                var actualLength = stream.Length;
                // Gage photos are capped at 2 MiB and other areas at 25 MiB; zero-length files
                // also fall outside the limit.
                var maximum = choice.SourceArea == "gages" ? 2 * 1024 * 1024 : 25 * 1024 * 1024;
                if (actualLength <= 0 || actualLength > maximum)
                    files.Add((choice.SourceArea, choice.SourceKey), new(signal(choice.SourceArea == "gages" ? "outside-photo-size-limit-2-MiB" : "outside-size-limit", actualLength, null, choice), null, null));
                else
                {
                    // The int cast holds because the length was just bounded by 25 MiB. A file
                    // that shrinks before ReadExactly throws EndOfStreamException, an IOException,
                    // and is recorded as unavailable.
                    var bytes = new byte[(int)actualLength];
                    stream.ReadExactly(bytes);
                    var hash = Convert.ToHexString(SHA256.HashData(bytes));
                    string? mime = Path.GetExtension(path).ToLowerInvariant() switch
                    {
                        ".pdf" => "application/pdf",
                        ".png" => "image/png",
                        ".jpg" or ".jpeg" => "image/jpeg",
                        ".gif" => "image/gif",
                        ".webp" => "image/webp",
                        _ => "application/octet-stream"
                    };
                    try
                    {
                        Store.AttachmentIntake.Validate(Path.GetFileName(path), mime, bytes);
                        if (choice.SourceArea == "gages" && !mime!.StartsWith("image/", StringComparison.Ordinal))
                            files.Add((choice.SourceArea, choice.SourceKey), new(signal("photo-requires-image", actualLength, hash, choice), null, null));
                        else
                        {
                            batchLength += actualLength;
                            // Only ready files count toward the total. Four 25 MiB files reach
                            // exactly 104,857,600 bytes and pass; one more ready byte throws for
                            // the whole batch.
                            if (batchLength > 104_857_600) throw new ArgumentException("The selected attachment bytes exceed the current 100 MiB intake batch. Select fewer files; unbound references remain visibly missing.");
                            files.Add((choice.SourceArea, choice.SourceKey), new(signal("ready", actualLength, hash, choice), mime!, bytes));
                        }
                    }
                    catch (Store.InvalidStoreCommandException)
                    {
                        files.Add((choice.SourceArea, choice.SourceKey), new(signal("unsupported-content", actualLength, hash, choice), null, null));
                    }
                }
            }
            catch (IOException) { files.Add((choice.SourceArea, choice.SourceKey), new(signal("unavailable", 0, null, choice), null, null)); }
            catch (UnauthorizedAccessException) { files.Add((choice.SourceArea, choice.SourceKey), new(signal("unavailable", 0, null, choice), null, null)); }
        }
        return files;
    }

    public static void Verify(string root, IReadOnlyList<ImportFileSelection> selections, IReadOnlyList<ImportFileProof> expected)
    {
        ImportFileProof[] now;
        // Proofs are sorted by area and then by key, using ordinal comparison, so neither the
        // dictionary's value order nor the caller's order affects the comparison.
        try { now = OrderProofs(Read(root, selections).Values.Select(file => file.Proof)).ToArray(); }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException)
        { throw new ImportFilesChangedException("The copied attachment selections can no longer be verified. Review the files again before importing."); }
        if (!now.SequenceEqual(OrderProofs(expected)))
            throw new ImportFilesChangedException("A selected copied attachment changed after review. Review the files again. An earlier completed import, if any, has not been replaced.");
    }

    internal static IOrderedEnumerable<ImportFileProof> OrderProofs(IEnumerable<ImportFileProof> proofs) => proofs.OrderBy(file => file.SourceArea, StringComparer.Ordinal).ThenBy(file => file.SourceKey, StringComparer.Ordinal);
}
/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch it.
/// </summary>
public sealed class ImportFilesChangedException(string message) : IOException(message);
