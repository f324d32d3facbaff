using System.Data.Common;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed record BackupPreview(
    string BackupPath,
    DateTimeOffset? CreatedUtc,
    string ShopName,
    IReadOnlyDictionary<string, int> Counts,
    string Sha256,
    int SchemaVersion);

public sealed record BackupRestoreResult(
    string RestoredPath,
    string SafetySnapshotPath,
    BackupPreview Preview);

public sealed record AutomaticBackupConfiguration
{
    /// <summary>Authoritative SQLite file to snapshot each day.</summary>
    public required string SourcePath { get; init; }

    /// <summary>Normally a UNC path, so the daily copy is off this workstation.</summary>
    public required string DestinationDirectory { get; init; }

    /// <summary>Workstation-local directory for the scheduler key and task descriptor.</summary>
    public required string LocalStateDirectory { get; init; }

    /// <summary>Local daily status file; never stored on the destination.</summary>
    public required string StatusFilePath { get; init; }

    public required string ShopName { get; init; }

    public required string HelperExecutablePath { get; init; }

    public DateTimeOffset EnabledAtUtc { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>24-hour HH:mm in this workstation's time zone.</summary>
    public string DailyTime { get; init; } = "02:00";

    public int RetentionCount { get; init; } = 14;
}

public sealed class BackupValidationException : Exception
{
    internal BackupValidationException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

/// <summary>Distinguishes a bad back-up destination from a bad catalog file.</summary>
public sealed class BackupConfigurationException : Exception
{
    internal BackupConfigurationException(string message, Exception? innerException = null)
        : base(message, innerException) { }
}

/// <summary>
/// Queries the workstation network-connection API, so destination checks
/// stay testable without unmapping or attaching real drives.
/// </summary>
internal sealed class WindowsDriveMappingProbe : IDriveMappingProbe
{
    [System.Runtime.InteropServices.DllImport(
        "mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern int WNetGetConnection(string localName, System.Text.StringBuilder remoteName, ref int length);

    public DriveType GetDriveType(string root) => new DriveInfo(root).DriveType;

    public string? ResolveRemoteName(string driveName)
    {
        // Off Windows no mapping is resolved, so a network drive letter is always refused at the
        // UNC check.
        if (!OperatingSystem.IsWindows()) return null;
        // Buffer grows from 512 up to 32768 characters while WN_MORE_DATA is returned.
        for (int capacity = 512; capacity <= 32768;)
        {
            var remote = new System.Text.StringBuilder(capacity);
            int length = remote.Capacity;
            int result = WNetGetConnection(driveName, remote, ref length);
            if (result == 0) return remote.ToString();
            // Any error other than more-data, such as a drive that is not a connection, gives null
            // so the caller can refuse it.
            if (result != 234) return null; // WN_MORE_DATA
            // Growing to the larger of double the buffer or the length the call reports avoids
            // retrying at a size already known to be too small, e.g. 512 becomes 3000 if 3000 is
            // requested. Once capacity passes 32768 the loop ends and null is returned.
            capacity = Math.Max(capacity * 2, length);
        }
        return null;
    }
}

/// <summary>
/// Destination-boundary logic: the workstation-local policy for where a
/// backup copy may be stored.
/// </summary>
public static class BackupDestination
{
    /// <summary>
    /// Resolves <paramref name="path"/> to the path legal to STORE and re-validate
    /// on every later job: UNC stays UNC; a local or REMOVABLE drive stays;
    /// only a lettered network drive resolves to its recorded UNC.
    /// </summary>
    public static string ResolveForStorage(string path)
        => ResolveForStorage(path, new WindowsDriveMappingProbe());

    internal static string ResolveForStorage(string path, IDriveMappingProbe probe)
    {
        // Null or blank input is an argument error, not a configuration error.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(probe);
        string full = Path.GetFullPath(path);
        // UNC paths skip drive probing and only lose trailing separators.
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        string? root = Path.GetPathRoot(full);
        // On Windows, past this point the root is always a lettered form such as "C:\".
        if (string.IsNullOrWhiteSpace(root) || OperatingSystem.IsWindows() && (root.Length < 2 || root[1] != ':'))
            throw new BackupConfigurationException(
                "The backup destination must be an absolute local, removable, or UNC path.");

        DriveType type;
        // Only these probe failures become configuration errors; any other exception propagates
        // unchanged.
        try { type = probe.GetDriveType(root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { throw new BackupConfigurationException("The backup destination drive '" + root + "' is not available.", ex); }

        // Every non-network drive type, removable included, keeps its letter.
        if (type != DriveType.Network)
            return Path.TrimEndingDirectorySeparator(full);

        // The drive is passed as "Z:" without a trailing separator.
        string drive = root[..2];
        string? remote = probe.ResolveRemoteName(drive);
        // A mapping that is missing or not UNC is refused, so a network letter is never stored.
        if (string.IsNullOrWhiteSpace(remote) || !remote.StartsWith(@"\\", StringComparison.Ordinal))
            throw new BackupConfigurationException(
                $"Mapped destination '{drive}' could not be resolved to UNC. Pick the UNC path before enabling automatic backup.");
        // The part after the drive root is kept, so "Z:\Backups\Daily" on a drive mapped to
        // "\\srv\share" becomes "\\srv\share\Backups\Daily". A bare root gives the share itself.
        string rest = full[root.Length..].TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return rest.Length == 0 ? remote.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            : Path.Combine(remote, rest).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Enforces, at the last instant a destination is written, that a stored
    /// path was already migrated to UNC and a mapped drive letter is illegal.
    /// A temporarily detached removable letter may still flow past validation;
    /// the copy's write then fails rather than pinning a different device.
    /// </summary>
    internal static void DemandNotMappedDrive(string path)
    {
        string full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal))
            return;
        string? root = Path.GetPathRoot(full);
        if (string.IsNullOrWhiteSpace(root) || OperatingSystem.IsWindows() && (root.Length < 2 || root[1] != ':'))
            throw new BackupConfigurationException("The stored backup destination is not an absolute path.");
        // An unreadable drive is let through here, so the later write fails instead.
        try
        {
            if (new DriveInfo(root).DriveType == DriveType.Network)
                throw new BackupConfigurationException(
                    "Mapped drive letters are not legal stored backup destinations. Resolve '"
                    + root[..2] + "' to UNC during setup.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>
/// A shared no-op observer used when no progress reporting is needed.
/// </summary>
internal sealed class NullBackupPublishObserver : IBackupPublishObserver
{
    internal static readonly NullBackupPublishObserver Instance = new();
    public void LocalSnapshotCreated(string path) { }
    public void LocalSnapshotVerified(string path) { }
    public void DestinationPartialFlushed(string path) { }
    public void DestinationHashVerified(string path) { }
    public void FinalRenamed(string path) { }
    public void SuccessRecorded(string path) { }
}
