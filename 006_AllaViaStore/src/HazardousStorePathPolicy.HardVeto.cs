using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;

namespace AllaVia.Store;

internal interface IStorePathProbe
{
    string GetFullPath(string path);
    bool IsUnc(string fullPath);
    DriveType GetDriveType(string fullPath);
    IEnumerable<string> GetKnownSyncRoots();
    IEnumerable<string> ExistingAncestors(string fullPath);
    FileAttributes GetAttributes(string path);
}

/// <summary>
/// ResolveRemoteName returns a nullable string, so a caller must handle a drive with no remote
/// name.
/// </summary>
internal interface IDriveMappingProbe
{
    DriveType GetDriveType(string root);
    string? ResolveRemoteName(string driveName);
}
