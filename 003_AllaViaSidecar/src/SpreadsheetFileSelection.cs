/*
 * Validates a path from a native file picker and yields either a resolved local path or a
 * user-facing error. Resolve walks the path one component at a time from the drive root, opening
 * each component without following links. It rejects device names, offline or recall attributes,
 * network drives and the wrong file or directory kind. A junction is replaced by its target, read
 * from the raw reparse buffer, and the walk restarts. After a junction, the handle's final path
 * must match the walked path.
 */
using AllaVia.Importing;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace AllaVia.Sidecar;

/// <summary>
/// A set Error means the file was rejected; ResolvedPath is set only when a junction was crossed.
/// </summary>
internal sealed record SpreadsheetFileSelection(
    string Path,
    string? ResolvedPath = null,
    string? Error = null)
{
    private const string Unavailable = "Choose a local file outside linked or cloud-placeholder folders.";
    private const uint MountPointTag = 0xA0000003, GetReparsePoint = 0x000900A8;
    private const int MaxReparseBytes = 16 * 1024, MaxReparseHops = 63;
    private const uint ReadMetadataWithoutFollowingLinks = 0x02200000;
    private const uint OfflineOrRecall = 0x00441000;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, FileShare share, nint securityAttributes,
        FileMode disposition, uint flags, nint template);
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool GetFileInformationByHandleEx(
        SafeFileHandle file, int informationClass, out AttributeTagInfo info, uint size);
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern uint GetFileType(SafeFileHandle file);
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern bool DeviceIoControl(SafeFileHandle file, uint code, nint input,
        uint inputSize, [Out] byte[] output, uint outputSize, out uint returned, nint overlapped);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint size, uint flags);
    [StructLayout(LayoutKind.Sequential)]
    private struct AttributeTagInfo
    {
        internal FileAttributes Attributes;
        internal uint Tag;
    }

    internal static SpreadsheetFileSelection FromNativePicker(string? selected)
    {
        if (selected is null) return new(null, null);
        try
        {
            return new(selected, Resolve(selected));
        }
        catch (ImportValidationException error)
        {
            return new(selected, Error: error.Message);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new(selected, Error: Unavailable);
        }
    }

    private static string Resolve(string selected)
    {
        var path = DrivePath(selected);
        var seenLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var root = System.IO.Path.GetPathRoot(path)!;
            var type = new DriveInfo(root).DriveType;
            if (type == DriveType.Network)
                throw new ImportValidationException("Copy the file to a local drive first.");
            // A junction target must be on a fixed drive; before any junction is crossed,
            // removable drives pass.
            if (seenLinks.Count > 0 && type != DriveType.Fixed)
                throw new ImportValidationException(Unavailable);
            var readable = root;
            var parts = path[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new ImportValidationException(Unavailable);
            for (var index = 0; index < parts.Length; ++index)
            {
                if (IsDeviceName(parts[index])) throw new ImportValidationException(Unavailable);
                readable = System.IO.Path.Combine(readable, parts[index]);
                using var handle = CreateFileW(readable, 0,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 0, FileMode.Open,
                    ReadMetadataWithoutFollowingLinks, 0);
                // A handle or query failure, or any offline or recall attribute, rejects the
                // component.
                if (handle.IsInvalid || !GetFileInformationByHandleEx(handle, 9, out var info, 8)
                    || (info.Attributes & (FileAttributes)OfflineOrRecall) != 0)
                    throw new ImportValidationException(Unavailable);
                var final = index == parts.Length - 1;
                // Every component except the last must be a directory, and the last must not be
                // one.
                if (info.Attributes.HasFlag(FileAttributes.Directory) == final)
                    throw new ImportValidationException(Unavailable);
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    // Only mount-point junctions on fixed drives are followed, never on the final
                    // file, and at most 63 distinct ones; a repeated junction is rejected.
                    if (final || type != DriveType.Fixed || info.Tag != MountPointTag
                        || !seenLinks.Add(readable) || seenLinks.Count > MaxReparseHops)
                        throw new ImportValidationException(Unavailable);
                    // Example: C:\data\link\book.xlsx, with link targeting D:\real, becomes
                    // D:\real\book.xlsx, and break restarts the walk at D:\.
                    path = System.IO.Path.Combine(ReadJunctionTarget(handle), path[(readable.Length + 1)..]);
                    break;
                }
                if (!final) continue;
                // Type 1 is a disk file, so pipes and character devices fail here.
                if (GetFileType(handle) != 1) throw new ImportValidationException(Unavailable);
                // When no junction was crossed, null is returned and ResolvedPath stays null.
                if (seenLinks.Count == 0) return null!;
                var finalPath = FinalDrivePath(handle);
                // The system's normalized path for the open handle must equal the walked path,
                // ignoring case.
                if (!string.Equals(finalPath, path, StringComparison.OrdinalIgnoreCase))
                    throw new ImportValidationException(Unavailable);
                return SpreadsheetReader.LocalPath(finalPath);
            }
        }
    }

    private static string DrivePath(string path)
    {
        // Only X:\ paths pass: relative, UNC and \\?\ forms fail, as does any later colon, such as
        // one before a stream name.
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\'
            || path.AsSpan(2).Contains(':'))
            throw new ImportValidationException("Copy the file to a local drive, then choose that copy.");
        return System.IO.Path.GetFullPath(path);
    }

    private static bool IsDeviceName(string component)
    {
        // Only the text before the first dot is matched, with trailing spaces dropped, so "nul
        // .txt" counts as a device.
        var base_ = component.Split('.', 2)[0].TrimEnd(' ').ToUpperInvariant();
        return base_ is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
            || base_.Length == 4 && base_[..3] is "COM" or "LPT" && "123456789¹²³".Contains(base_[3]);
    }

    private static string ReadJunctionTarget(SafeFileHandle handle)
    {
        var data = new byte[MaxReparseBytes];
        // A buffer shorter than the 16-byte header, or one with another tag, fails.
        if (!DeviceIoControl(handle, GetReparsePoint, 0, 0, data, (uint)data.Length, out var read, 0)
            || read < 16 || read > (uint)data.Length
            || BinaryPrimitives.ReadUInt32LittleEndian(data) != MountPointTag)
            throw new ImportValidationException(Unavailable);
        // Layout: the data length sits at byte 4 and excludes the 8-byte prefix; the
        // substitute-name offset sits at byte 8 and counts from byte 16; its length sits at byte
        // 10.
        var reparseLength = 8 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));
        var pathOffset = 16 + BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        var pathLength = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10));
        // Even values keep UTF-16 alignment. Example: a data length of 40 gives 48, so offset 0
        // with length 20 (bytes 16 to 36) passes.
        if (reparseLength > read || (pathOffset & 1) != 0 || (pathLength & 1) != 0
            || pathOffset + pathLength > reparseLength)
            throw new ImportValidationException(Unavailable);
        var name = Encoding.Unicode.GetString(data, pathOffset, pathLength);
        // The NT prefix is stripped, so a volume GUID target then fails in DrivePath.
        if (!name.StartsWith(@"\??\", StringComparison.Ordinal))
            throw new ImportValidationException(Unavailable);
        return DrivePath(name[@"\??\".Length..]);
    }

    private static string FinalDrivePath(SafeFileHandle handle)
    {
        var text = new StringBuilder(32768);
        var length = GetFinalPathNameByHandleW(handle, text, (uint)text.Capacity, 0);
        // A return value at or above the capacity means the path was truncated.
        if (length == 0 || length >= text.Capacity) throw new ImportValidationException(Unavailable);
        var value = text.ToString();
        // With flags 0 the result carries the \\?\ prefix; after it is stripped, DrivePath rejects
        // UNC results.
        if (!value.StartsWith(@"\\?\", StringComparison.Ordinal))
            throw new ImportValidationException(Unavailable);
        return DrivePath(value[@"\\?\".Length..]);
    }
}
