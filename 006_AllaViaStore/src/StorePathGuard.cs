using System.IO;
using System.Text.Json;

namespace AllaVia.Store;

public static class StorePathGuard
{
    public static string DemandLocal(string path)
    {
        return DemandLocal(path, null);
    }

    /// <summary>
    /// Null, empty or whitespace paths throw. Relative paths resolve against the current directory.
    /// </summary>
    internal static string Normalize(string path, IStorePathProbe? probe = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        probe ??= new WindowsStorePathProbe();
        return probe.GetFullPath(path);
    }

    /// <summary>
    /// Checks run in this order: UNC, drive type, sync roots, then links. The first unsafe finding
    /// throws, and the normalized path is returned only if all checks pass.
    /// </summary>
    internal static string DemandLocal(string path, IStorePathProbe? probe)
    {
        probe ??= new WindowsStorePathProbe();
        var fullPath = Normalize(path, probe);
        if (probe.IsUnc(fullPath))
        {
            throw new UnsafeStorePathException(fullPath, UnsafeStorePathReason.Unc);
        }

        var driveType = probe.GetDriveType(fullPath);
        if (driveType == DriveType.Removable)
        {
            throw new UnsafeStorePathException(fullPath, UnsafeStorePathReason.RemovableMedia);
        }
        if (driveType == DriveType.Network)
        {
            throw new UnsafeStorePathException(fullPath, UnsafeStorePathReason.NetworkDrive);
        }

        foreach (var syncRoot in probe.GetKnownSyncRoots())
        {
            // Each sync root goes through the same normalization, so both sides are compared as
            // full paths.
            if (IsWithin(fullPath, probe.GetFullPath(syncRoot)))
            {
                throw new UnsafeStorePathException(fullPath, UnsafeStorePathReason.SyncRoot);
            }
        }

        // Every existing ancestor is checked, so a junction or symbolic link anywhere above the
        // store rejects it.
        foreach (var ancestor in probe.ExistingAncestors(fullPath))
        {
            var attributes = probe.GetAttributes(ancestor);
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new UnsafeStorePathException(fullPath, UnsafeStorePathReason.ReparsePoint);
            }
        }

        return fullPath;
    }

    /// <summary>
    /// With root "C:\Sync\": "C:\Sync\a.db" matches but "C:\Syncs\a.db" does not, because a
    /// separator is appended before the case-insensitive prefix test.
    /// </summary>
    private static bool IsWithin(string candidate, string root)
    {
        var trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return candidate.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
            candidate.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

internal sealed class WindowsStorePathProbe : IStorePathProbe
{
    public string GetFullPath(string path) => Path.GetFullPath(path);

    /// <summary>
    /// This also matches paths beginning with \\?\ and \\.\, since they share the prefix.
    /// </summary>
    public bool IsUnc(string fullPath) => fullPath.StartsWith(@"\\", StringComparison.Ordinal);

    public DriveType GetDriveType(string fullPath)
    {
        var root = Path.GetPathRoot(fullPath);
        // DemandLocal rejects only Removable and Network, so Unknown passes.
        return string.IsNullOrWhiteSpace(root) ? DriveType.Unknown : new DriveInfo(root).DriveType;
    }

    public IEnumerable<string> GetKnownSyncRoots()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? path)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                roots.Add(Path.GetFullPath(path));
            }
        }

        // Variables that are not set are skipped by Add.
        foreach (var name in new[] { "OneDrive", "OneDriveCommercial", "OneDriveConsumer", "GoogleDrive" })
        {
            Add(Environment.GetEnvironmentVariable(name));
        }
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Add(Path.Combine(home, "iCloudDrive"));
        Add(Path.Combine(home, "Google Drive"));
        Add(Path.Combine(home, "Dropbox"));

        // Dropbox is not a normal environment variable. Its local metadata
        // names the sync roots directly, so the guard reads that local file
        // rather than guessing a non-default install path.
        foreach (var infoPath in DropboxInfoPaths())
        {
            if (!File.Exists(infoPath))
            {
                continue;
            }
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(infoPath));
                // Each top-level property is read as one Dropbox edition; editions without a
                // "path" are skipped. A malformed or unreadable file is ignored so it cannot block
                // opening a store.
                foreach (var edition in document.RootElement.EnumerateObject())
                {
                    if (edition.Value.TryGetProperty("path", out var path))
                    {
                        Add(path.GetString());
                    }
                }
            }
            catch (JsonException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return roots;
    }

    public IEnumerable<string> ExistingAncestors(string fullPath)
    {
        // The walk starts at the directory itself, or the file's containing directory, and climbs
        // to the root. Levels that do not exist are skipped.
        DirectoryInfo? current = Directory.Exists(fullPath)
            ? new DirectoryInfo(fullPath)
            : new FileInfo(fullPath).Directory;
        while (current is not null)
        {
            if (current.Exists)
            {
                yield return current.FullName;
            }
            current = current.Parent;
        }
    }

    public FileAttributes GetAttributes(string path) => File.GetAttributes(path);

    private static IEnumerable<string> DropboxInfoPaths()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(localAppData, "Dropbox", "info.json");
        yield return Path.Combine(roaming, "Dropbox", "info.json");
    }
}
