using System;
using System.IO;

namespace AllaVia.ForeignDb;

internal sealed class StagingArea : IDisposable
{
    /// <summary>
    /// Companion files take this name plus their suffix, side by side in the same directory.
    /// </summary>
    private const string StagedFileName = "foreign.db";
    private bool disposed;

    private StagingArea(string directoryPath)
    {
        DirectoryPath = directoryPath;
        DatabasePath = new StagedDatabasePath(Path.Combine(directoryPath, StagedFileName));
    }

    internal string DirectoryPath { get; }
    internal StagedDatabasePath DatabasePath { get; }

    internal static StagingArea Create(string stagingRoot)
    {
        Directory.CreateDirectory(stagingRoot);
        // A new random directory for each staging keeps separate imports apart.
        var id = Guid.NewGuid().ToString("N");
        var directory = Path.Combine(stagingRoot, $"stage-{id}");
        Directory.CreateDirectory(directory);
        return new StagingArea(directory);
    }

    internal void CopyFrom(string sourcePath, SourceSnapshot snapshot)
    {
        // The expected fingerprints are checked before SQLite opens the WAL set, so a file cannot be swapped between the two.
        foreach (var (suffix, expected) in snapshot.Files)
        {
            var destination = DatabasePath.Value + suffix;
            // With overwrite off, a file already present at the destination makes the copy fail.
            File.Copy(sourcePath + suffix, destination, overwrite: false);
            // A copied file can keep the read-only attribute.
            MakeWritable(destination);
            if (SourceSnapshot.Fingerprint(destination) != expected)
                throw new SourceChangedException("A staged copy did not match the source bytes hashed before copying.");
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        if (!Directory.Exists(DirectoryPath)) return;
        foreach (var file in Directory.EnumerateFiles(DirectoryPath, "*", SearchOption.AllDirectories))
            MakeWritable(file);
        Directory.Delete(DirectoryPath, recursive: true);
    }

    private static void MakeWritable(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReadOnly) != 0)
            File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
    }
}

internal sealed class StagedDatabasePath
{
    internal StagedDatabasePath(string value)
    {
        // Stored as a full path, as the read-only URI needs.
        Value = Path.GetFullPath(value);
    }

    internal string Value { get; }
}
