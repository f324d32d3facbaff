/*
 * Reviews a backup made by BackupPublisher and restores it, either over an existing database (a
 * safety snapshot of that database is kept first) or into a new database file. The backup is
 * validated with the Store's own backup inspection, its SHA-256 is checked against the checksum
 * file written beside it, and the copy is hashed again before it takes the target's name. The
 * restored file is then opened once, so an older schema is migrated by the Store.
 */
using System.Security.Cryptography;
using AllaVia.Store;
using Microsoft.Data.Sqlite;

namespace AllaVia.Sidecar;

internal static class BackupRestorer
{
    internal static BackupPreview Preview(string backupPath)
    {
        var path = Path.GetFullPath(backupPath);
        if (!File.Exists(path))
            throw new SidecarRequestException("Backup.ValidationFailed", "The backup file was not found.");
        try
        {
            var counts = BackupInspector.ValidateAndCount(path, requireCurrentSchema: false);
            var version = StoreFileValidation.ValidateForOpen(path);
            var shop = BackupInspector.ReadCurrentShopName(path)
                ?? throw new SidecarRequestException("Backup.ValidationFailed", "The backup holds no shop.");
            var hash = BackupPublisher.HashFile(path);
            // BackupPublisher writes "<hash>  <name>" beside each backup; a copy that no longer
            // matches it is refused.
            var checksum = path + ".sha256";
            if (File.Exists(checksum))
            {
                var recorded = File.ReadAllText(checksum).Split(' ', 2)[0].Trim();
                if (!StringComparer.OrdinalIgnoreCase.Equals(recorded, hash))
                    throw new SidecarRequestException("Backup.ValidationFailed",
                        "The backup no longer matches its checksum file. Choose another backup.");
            }
            return new BackupPreview(path, new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero),
                shop, counts, hash, version);
        }
        catch (SqliteException exception)
        {
            throw new SidecarRequestException("Backup.ValidationFailed",
                "The backup file is damaged or is not an AllaVia database. " + exception.Message);
        }
    }

    /// <summary>
    /// Restores over an existing database. The current file is first copied to a safety snapshot
    /// beside it, which the result names.
    /// </summary>
    internal static BackupRestoreResult Restore(string backupPath, string targetPath, ActorSnapshot actor)
    {
        var preview = Preview(backupPath);
        var target = Path.GetFullPath(targetPath);
        if (StringComparer.OrdinalIgnoreCase.Equals(target, preview.BackupPath))
            throw new SidecarRequestException("Backup.ValidationFailed", "Choose a database other than the backup itself.");
        if (!string.Equals(Path.GetExtension(target), ".gkdb", StringComparison.OrdinalIgnoreCase))
            throw new SidecarRequestException("DatabasePathRequired", "Choose a database filename ending in .gkdb.");
        var directory = Path.GetDirectoryName(target)!;
        if (!Directory.Exists(directory))
            throw new SidecarRequestException("DatabasePathRequired", "The folder for the restored database does not exist.");
        string safety = "";
        if (File.Exists(target))
        {
            safety = Path.Combine(directory, Path.GetFileNameWithoutExtension(target)
                + $".before-restore-{DateTimeOffset.UtcNow:yyyyMMdd'T'HHmmss'Z'}.gkdb");
            try
            {
                using (var writer = StoreWriter.Open(target, actor))
                    writer.Backup(safety, actor);
            }
            catch (Exception exception) when (exception is StoreException or SqliteException)
            {
                // A damaged database cannot be opened for a snapshot, so its files are kept as
                // they are.
                SqliteConnection.ClearAllPools();
                foreach (var suffix in new[] { "", "-wal" })
                    if (File.Exists(target + suffix)) File.Copy(target + suffix, safety + suffix, overwrite: true);
            }
        }
        var staged = Stage(preview, directory);
        try
        {
            SqliteConnection.ClearAllPools();
            // Leftover journal files of the replaced database must not be applied to the copy.
            foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
                if (File.Exists(target + suffix)) File.Delete(target + suffix);
            File.Move(staged, target, overwrite: true);
            staged = null;
        }
        finally
        {
            if (staged is not null && File.Exists(staged)) File.Delete(staged);
        }
        using (StoreWriter.Open(target, actor)) { }
        return new BackupRestoreResult(target, safety, preview);
    }

    /// <summary>Reviews a backup that is to become a new database.</summary>
    internal static BackupPreview PreviewNewRestore(string backupPath) => Preview(backupPath);

    /// <summary>
    /// Restores into a new database file. The backup must still be the one reviewed: its SHA-256
    /// must equal the hash the review returned.
    /// </summary>
    internal static BackupRestoreResult RestoreNew(string backupPath, string targetPath, ActorSnapshot actor, string expectedSha256)
    {
        var preview = Preview(backupPath);
        if (!StringComparer.OrdinalIgnoreCase.Equals(preview.Sha256, expectedSha256))
            throw new SidecarRequestException("Backup.Changed", "The backup changed after it was reviewed. Review it again.");
        var target = Path.GetFullPath(targetPath);
        if (File.Exists(target))
            throw new SidecarRequestException("DatabaseExists", "Choose a new database filename; that file already exists.");
        var directory = Path.GetDirectoryName(target)!;
        if (!Directory.Exists(directory))
            throw new SidecarRequestException("DatabasePathRequired", "The folder for the new database does not exist.");
        var staged = Stage(preview, directory);
        try
        {
            // No overwrite: a file created at the target meanwhile makes this fail.
            File.Move(staged, target);
            staged = null;
        }
        finally
        {
            if (staged is not null && File.Exists(staged)) File.Delete(staged);
        }
        using (StoreWriter.Open(target, actor)) { }
        return new BackupRestoreResult(target, "", preview);
    }

    /// <summary>
    /// Copies the backup next to the target and checks the copy's hash against the reviewed one.
    /// </summary>
    private static string Stage(BackupPreview preview, string directory)
    {
        var staged = Path.Combine(directory, $".restore-{Guid.NewGuid():N}.gkdb");
        try
        {
            using (var input = new FileStream(preview.BackupPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var output = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                input.CopyTo(output);
                output.Flush(true);
            }
            if (!StringComparer.OrdinalIgnoreCase.Equals(BackupPublisher.HashFile(staged), preview.Sha256))
                throw new SidecarRequestException("Backup.ValidationFailed",
                    "The restored copy did not match the reviewed backup. Nothing was replaced.");
            return staged;
        }
        catch
        {
            if (File.Exists(staged)) File.Delete(staged);
            throw;
        }
    }
}
