using System.Text.Json;

namespace AllaVia.Store;

/// <summary>
/// Writes a .retention.json receipt beside each published backup and prunes the oldest receipted
/// backups of the same store beyond the retention count. Copies without a receipt, copies changed
/// since their receipt and copies of other stores are left alone.
/// </summary>
internal static class BackupRetention
{
    private const string ReceiptSuffix = ".retention.json";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    internal sealed record Receipt(string Source, string Sha256, DateTimeOffset PublishedUtc);

    /// <summary>Writes the receipt of one published backup of the source store.</summary>
    internal static void Record(string sourcePath, string finalPath, string sha256, DateTimeOffset attemptUtc)
    {
        var receipt = new Receipt(Path.GetFullPath(sourcePath), sha256, attemptUtc.ToUniversalTime());
        File.WriteAllText(finalPath + ReceiptSuffix, JsonSerializer.Serialize(receipt, Options), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Deletes this store's oldest receipted backups (with their .sha256 and receipt files) so that
    /// at most retentionCount remain. Zero keeps every backup; the just-published file is always kept.
    /// </summary>
    internal static void Prune(string sourcePath, string destinationDirectory, int retentionCount, string keepPath)
    {
        if (retentionCount == 0) return;
        var source = Path.GetFullPath(sourcePath);
        var keep = Path.GetFileName(keepPath);
        var mine = new List<(string Filename, Receipt Receipt)>();
        foreach (var receiptPath in Directory.EnumerateFiles(destinationDirectory, "*" + ReceiptSuffix))
        {
            var filename = Path.GetFileName(receiptPath)[..^ReceiptSuffix.Length];
            if (!BackupFilename.IsPublishedBackupName(filename) || !File.Exists(Path.Combine(destinationDirectory, filename))) continue;
            Receipt? receipt;
            try { receipt = JsonSerializer.Deserialize<Receipt>(File.ReadAllText(receiptPath), Options); }
            catch (JsonException) { continue; }
            if (receipt is not null && string.Equals(receipt.Source, source, StringComparison.OrdinalIgnoreCase))
                mine.Add((filename, receipt));
        }
        // The just-published file counts first, then the newest others until the count is reached.
        var survivors = new HashSet<string>(StringComparer.Ordinal) { keep };
        foreach (var (filename, _) in mine.OrderByDescending(m => m.Receipt.PublishedUtc).ThenByDescending(m => m.Filename, StringComparer.Ordinal))
        {
            if (survivors.Count >= retentionCount) break;
            survivors.Add(filename);
        }
        foreach (var (filename, receipt) in mine.Where(m => !survivors.Contains(m.Filename)))
        {
            var path = Path.Combine(destinationDirectory, filename);
            // A file replaced since its receipt was written is not ours to delete.
            if (!string.Equals(BackupPublisher.HashFile(path), receipt.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
            File.Delete(path);
            File.Delete(path + ".sha256");
            File.Delete(path + ReceiptSuffix);
        }
    }
}
