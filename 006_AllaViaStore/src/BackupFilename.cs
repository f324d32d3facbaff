using System.Text.RegularExpressions;

namespace AllaVia.Store;

internal static class BackupFilename
{
    /// <summary>
    /// NonBacktracking with a 100 ms timeout bounds matching time on arbitrary directory entries.
    /// </summary>
    private static readonly Regex PublishedPattern = new(
        "^AllaVia-(?:[A-Za-z0-9]+-)+[0-9]{8}T[0-9]{6}Z-(?:[A-Za-z0-9]+-)*[A-Za-z0-9]+\\.gkdb$",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
        TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// 160 leaves room above the 114-character maximum that BuildFilename can produce.
    /// </summary>
    internal static bool IsPublishedBackupName(string filename)
        => filename.Length <= 160 && PublishedPattern.IsMatch(filename);

    /// <summary>
    /// The suffix test ignores case, but the stripped name must still match the case-sensitive
    /// pattern.
    /// </summary>
    internal static bool IsIncompleteBackupName(string filename)
        => filename.EndsWith(".gkdb.partial", StringComparison.OrdinalIgnoreCase)
           && IsPublishedBackupName(filename[..^".partial".Length]);
}
