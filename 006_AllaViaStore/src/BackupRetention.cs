using System.Text.Json;

namespace AllaVia.Store;

/// <summary>
/// Keeps a ledger of the backups published into a destination folder and prunes the oldest ones
/// of the same store beyond the retention count. Only files the ledger lists for that store, still
/// carrying a published backup name and their recorded hash, are ever deleted.
/// </summary>
internal static class BackupRetention
{
    private const string LedgerName = "AllaVia-backup-ledger.json";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal sealed record Entry(string Source, string Filename, string Sha256, DateTimeOffset PublishedUtc);

    /// <summary>Adds one published backup of the source store to its destination's ledger.</summary>
    internal static void Record(string sourcePath, string finalPath, string sha256, DateTimeOffset attemptUtc)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(finalPath))!;
        var entries = Load(directory).ToList();
        entries.Add(new Entry(Path.GetFullPath(sourcePath), Path.GetFileName(finalPath), sha256, attemptUtc.ToUniversalTime()));
        Save(directory, entries);
    }

    /// <summary>
    /// Deletes this store's oldest recorded backups (and their .sha256 receipts) so that at most
    /// retentionCount remain. Zero keeps every backup; the just-published file is always kept.
    /// </summary>
    internal static void Prune(string sourcePath, string destinationDirectory, int retentionCount, string keepPath)
    {
        BackupTiming.ValidateRetention(retentionCount);
        if (retentionCount == 0) return;
        var source = Path.GetFullPath(sourcePath);
        var keep = Path.GetFileName(keepPath);
        var entries = Load(destinationDirectory).ToList();
        // Entries whose file is gone are dropped from the ledger; they no longer count.
        entries.RemoveAll(entry => !File.Exists(Path.Combine(destinationDirectory, entry.Filename)));
        var mine = entries
            .Where(entry => string.Equals(entry.Source, source, StringComparison.OrdinalIgnoreCase)
                && BackupFilename.IsPublishedBackupName(entry.Filename))
            .OrderByDescending(entry => entry.PublishedUtc)
            .ThenByDescending(entry => entry.Filename, StringComparer.Ordinal)
            .ToList();
        // The just-published file counts first, then the newest others until the count is reached.
        var survivors = new HashSet<string>(StringComparer.Ordinal) { keep };
        foreach (var entry in mine)
        {
            if (survivors.Count >= retentionCount) break;
            survivors.Add(entry.Filename);
        }
        foreach (var entry in mine.Where(entry => !survivors.Contains(entry.Filename)))
        {
            var path = Path.Combine(destinationDirectory, entry.Filename);
            // A file replaced since it was recorded is not ours to delete.
            if (!string.Equals(BackupPublisher.HashFile(path), entry.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
            File.Delete(path);
            File.Delete(path + ".sha256");
            entries.Remove(entry);
        }
        Save(destinationDirectory, entries);
    }

    private static IReadOnlyList<Entry> Load(string directory)
    {
        var path = Path.Combine(directory, LedgerName);
        if (!File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path), Options) ?? [];
        }
        catch (JsonException exception)
        {
            throw new BackupValidationException("The backup ledger in the destination could not be read.", exception);
        }
    }

    private static void Save(string directory, IReadOnlyList<Entry> entries)
    {
        var path = Path.Combine(directory, LedgerName);
        // Written beside the ledger and moved over it, so a reader never sees a partial ledger.
        var temporaryPath = path + ".new-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(entries, Options), new System.Text.UTF8Encoding(false));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
