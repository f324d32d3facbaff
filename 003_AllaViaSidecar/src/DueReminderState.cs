using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.Store;

namespace AllaVia.Sidecar;

/// <summary>Per-database operation paths and protected configuration I/O.</summary>
internal static class DueReminderState
{
    internal static string DirectoryFor(string stateRoot, string source)
    {
        // Uppercasing the full path makes case variants of one path share state, so "C:\Shop\a.db"
        // and "c:\shop\A.DB" map to one directory. SHA-256 gives a 64-character hex folder name.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(source).ToUpperInvariant()));
        return Path.Combine(stateRoot, "DueReminders", Convert.ToHexString(hash));
    }

    /// <summary>
    /// The task name ends in that 64-hex folder name, so each database gets its own scheduled task.
    /// </summary>
    internal static string TaskName(string directory) => "AllaVia Due Email " + Path.GetFileName(directory);
    internal static string ConfigurationPath(string directory) => Path.Combine(directory, "connection.dpapi");

    /// <summary>Prevents setup/save/disable races and concurrent sends for the same database identity.</summary>
    internal static FileStream Lock(string directory)
    {
        Directory.CreateDirectory(directory);
        try
        {
            // FileShare.None makes any second open fail with IOException until the caller disposes
            // the returned stream. That open stream is the lock.
            return new FileStream(Path.Combine(directory, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new SidecarRequestException("Reminders.Busy", "Due reminders are busy sending or changing settings. Refresh in a moment.");
        }
    }

    /// <summary>Decrypts only with the same Windows account and profile that saved it.</summary>
    internal static DueEmailConfiguration? Load(string directory)
    {
        string path = ConfigurationPath(directory);
        if (!File.Exists(path)) return null;
        byte[]? json = null;
        try
        {
            // Files over 128 KiB are refused before decryption and reported like any other
            // unreadable connection.
            if (new FileInfo(path).Length > 128 * 1024) throw new InvalidDataException();
            json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<DueEmailConfiguration>(json, Protocol.JsonOptions)
                ?? throw new InvalidDataException();
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or InvalidDataException)
        {
            throw new SidecarRequestException("Reminders.CredentialsUnavailable", "This Windows account cannot read the saved email connection. Sending is suspended. Disable it, then enter the shop connection again; recovery/export does not transfer mail credentials.");
        }
        finally
        {
            // The decrypted JSON holds mail credentials, so it is wiped on success and on every
            // failure.
            if (json != null) CryptographicOperations.ZeroMemory(json);
        }
    }

    internal static void Save(string directory, DueEmailConfiguration value)
    {
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(value, Protocol.JsonOptions);
        try { AtomicWrite(ConfigurationPath(directory), ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser)); }
        finally { CryptographicOperations.ZeroMemory(json); }
    }

    /// <summary>Hash of the saved encrypted connection file, or "none" when nothing is saved.</summary>
    internal static string Fingerprint(string directory)
    {
        string path = ConfigurationPath(directory);
        // This hashes the encrypted bytes as stored, so it changes whenever the file is rewritten.
        return File.Exists(path) ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) : "none";
    }

    /// <summary>Reads the non-secret delivery ledger.</summary>
    internal static DueEmailHistory History(string directory)
    {
        string path = Path.Combine(directory, "delivery-history.json");
        if (!File.Exists(path)) return new DueEmailHistory(null, Array.Empty<DueEmailAttempt>());
        return JsonSerializer.Deserialize<DueEmailHistory>(File.ReadAllBytes(path), Protocol.JsonOptions)
            ?? throw new InvalidDataException("Reminder delivery history is unreadable. No email was sent.");
    }

    internal static void SaveHistory(string directory, DueEmailHistory history) =>
        AtomicWrite(Path.Combine(directory, "delivery-history.json"), JsonSerializer.SerializeToUtf8Bytes(history, Protocol.JsonOptions));

    internal static void AtomicWrite(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps concurrent writers from sharing a temp file, and CreateNew refuses
        // any existing one.
        string partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                // Flush(true) pushes the bytes to disk before the rename, so the target is never
                // left half-written.
                stream.Flush(true);
            }
            // The move replaces the target in one step. If anything throws, the finally removes
            // the leftover partial file.
            File.Move(partial, path, overwrite: true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }
}
