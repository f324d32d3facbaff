using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using AllaVia.ForeignDb;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal static class DraftTransferFormat
{
    internal const int MaximumTextBytes = 8 * 1024 * 1024;
    internal const int MaximumManifestBytes = 16 * 1024 * 1024;
    internal const int MaximumEntries = 1000;
    internal const string ManifestName = "drafts.json";

    private const string Identity = "[A-Za-z0-9:_.-]{1,256}";
    private static readonly Regex KeyPattern = new(
        "\\A(?:" +
        "editor\\.draft(?:\\.numbered-save)?|" +
        "gage\\.(?:edit|clone)\\.draft\\." + Identity + "|" +
        "calibration\\." + Identity + "\\.(?:draft|date-correction|result-correction|check-release)|" +
        "cal-files\\." + Identity + "|" +
        "instruction\\.draft|shop-settings\\.draft|shop-calendar\\.draft|" +
        "calibration-start\\.draft|status-rule\\.pending|" +
        "(?:custody|usage|schedule)\\." + Identity + "\\.pending" +
        ")\\z",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// The length cap is checked before the regex runs. A match that exceeds the one-second timeout
    /// throws instead of returning false.
    /// </summary>
    internal static bool IsDraftKey(string key) => key.Length <= 560 && KeyPattern.IsMatch(key);

    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    internal static void ValidateEntries(IReadOnlyList<DraftTextEntry> entries)
    {
        // Duplicate keys are compared ordinally, so keys differing only in case count as distinct.
        if (entries.Count > MaximumEntries ||
            entries.Select(e => e.Key).Distinct(StringComparer.Ordinal).Count() != entries.Count)
            throw Invalid("The draft pack has too many entries or duplicate keys.");
        long total = 0;
        foreach (var entry in entries)
        {
            if (entry.Key is null || entry.Value is null || !IsDraftKey(entry.Key))
                throw Invalid("The draft pack contains an unsupported entry. No local work was replaced.");
            total += Encoding.UTF8.GetByteCount(entry.Value);
            // The total runs across all entries, so the 8 MiB limit applies to the whole pack's
            // text, not to each draft. Hash returns uppercase hex, so a lowercase Sha256 is
            // rejected.
            if (total > MaximumTextBytes || entry.Sha256 != Hash(entry.Value))
                throw Invalid("The draft pack's text size or checksum is invalid.");
            using var document = JsonDocument.Parse(entry.Value);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw Invalid("A draft is unreadable. Keep the original work for recovery.");
        }
    }

    internal static DraftTransferManifest Read(string manifestPath, out string fingerprint)
    {
        // Only an absolute path whose file name is drafts.json, in any case, is accepted.
        if (!Path.IsPathFullyQualified(manifestPath) ||
            !string.Equals(Path.GetFileName(manifestPath), ManifestName, StringComparison.OrdinalIgnoreCase))
            throw Invalid("Choose drafts.json from a trusted unsaved-work folder.");
        using var input = new FileStream(
            manifestPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // Two bytes is the smallest possible JSON object, "{}". The 16 MiB cap also keeps the
        // checked int cast below from overflowing.
        if (input.Length < 2 || input.Length > MaximumManifestBytes)
            throw Invalid("The draft manifest size is invalid.");
        byte[] bytes = new byte[checked((int)input.Length)];
        input.ReadExactly(bytes);
        // The fingerprint covers the exact bytes read before deserialization, so it identifies the
        // manifest as received.
        fingerprint = Convert.ToHexString(SHA256.HashData(bytes));
        var manifest = JsonSerializer.Deserialize<DraftTransferManifest>(
                           bytes,
                           Protocol.JsonOptions) ??
                       throw Invalid("The draft manifest is unreadable.");
        if (manifest.Version != 1 ||
            string.IsNullOrWhiteSpace(manifest.ShopId) || string.IsNullOrWhiteSpace(manifest.AccountId) ||
            string.IsNullOrWhiteSpace(manifest.SourceCommitId) ||
            manifest.Entries is null || manifest.Files is null || manifest.Files.Count > 100)
            throw Invalid("This draft pack format is not supported.");
        ValidateEntries(manifest.Entries);
        // Duplicate file ids are rejected here, before each file is validated.
        if (manifest.Files.Select(f => f.Id).Distinct().Count() != manifest.Files.Count)
            throw Invalid("The draft pack contains duplicate files.");
        foreach (var draft in manifest.Files) ValidateFile(draft);
        return manifest;
    }

    internal static void ValidateFile(FileDraft draft)
    {
        var destination = draft.Destination;
        if (draft.Id == Guid.Empty || !draft.Complete || destination is null ||
            destination.Kind is not ("gage" or "calibration" or "new" or "instruction" or "instruction-new") ||
            string.IsNullOrWhiteSpace(destination.Id) || destination.Id.Length > 256 ||
            destination.Revision?.Length > 256 ||
            draft.Purpose is not ("evidence" or "photo") ||
            (draft.Purpose == "photo" && destination.Kind is not ("gage" or "new")) ||
            draft.Length is < 1 or > 26_214_400 ||
            (draft.Purpose == "photo" && draft.Length > 2 * 1024 * 1024) ||
            draft.Sha256 is null || draft.Sha256.Length != 64 ||
            !draft.Sha256.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(draft.Filename) || draft.Filename.Length > 255 ||
            draft.Filename.IndexOfAny(['/', '\\', ':']) >= 0 ||
            draft.Filename.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(draft.MimeType))
            throw Invalid("A received file's draft information is invalid.");
        if (destination.Kind is "new" or "instruction-new")
        {
            // A new-record destination carries a non-empty GUID and no revision.
            if (!Guid.TryParse(destination.Id, out var id) || id == Guid.Empty || destination.Revision is not null)
                throw Invalid("The new-record file destination is invalid.");
        }
        // Saved gage and instruction destinations need a revision. A calibration destination's
        // revision must equal its id.
        if ((destination.Kind is "gage" or "instruction" && string.IsNullOrWhiteSpace(destination.Revision)) ||
            (destination.Kind == "calibration" && destination.Id != destination.Revision))
            throw Invalid("The saved-record file destination is invalid.");
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens.
    /// </summary>
    internal static string BlobPath(string directory, Guid id) =>
        Path.Combine(directory, id.ToString("N") + ".bin");

    internal static byte[] ReadBlob(string directory, FileDraft draft)
    {
        using var stream = new FileStream(
            BlobPath(directory, draft.Id),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        // The size is checked before allocating, so the buffer never exceeds the validated length
        // of at most 25 MiB.
        if (stream.Length != draft.Length)
            throw Invalid("A draft file is incomplete or has changed size.");
        byte[] bytes = new byte[draft.Length];
        stream.ReadExactly(bytes);
        // ToHexString yields uppercase hex and the comparison is ordinal, so the manifest checksum
        // must be uppercase. A lowercase digest of the same bytes fails here.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != draft.Sha256)
            throw Invalid("A draft file failed its checksum.");
        AttachmentIntake.Validate(draft.Filename, draft.MimeType, bytes);
        if (draft.Purpose == "photo" &&
            !draft.MimeType.StartsWith("image/", StringComparison.Ordinal))
            throw Invalid("A primary gage photo must be an image.");
        return bytes;
    }

    internal static void WriteNew(string path, byte[] bytes)
    {
        using var target = new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None);
        target.Write(bytes);
        target.Flush(flushToDisk: true);
    }

    internal static SidecarRequestException Invalid(string message) =>
        new("DraftTransfer.Invalid", message);
}

internal sealed record DueEmailPreview(
    string Shop,
    string Day,
    string Subject,
    string Body,
    int Count,
    string Hash);
internal sealed record DueEmailOutcome(string Outcome, string Detail);

internal sealed class DueEmailTransport(Func<MailKit.Net.Smtp.SmtpClient>? clientFactory = null)
    : IDueEmailTransport
{
    public async Task<DueEmailOutcome> SendAsync(
        DueEmailSettings settings,
        string recipient,
        string messageId,
        DueEmailPreview preview,
        CancellationToken token)
    {
        using var client = clientFactory?.Invoke() ?? new MailKit.Net.Smtp.SmtpClient();
        // The timeout is in milliseconds, so 20 seconds per operation.
        client.Timeout = 20000;
        client.SslProtocols = System.Security.Authentication.SslProtocols.Tls12 |
                              System.Security.Authentication.SslProtocols.Tls13;
        using var message = new MimeKit.MimeMessage
        {
            MessageId = messageId,
            Subject = preview.Subject,
            Date = DateTimeOffset.UtcNow
        };
        message.From.Add(MimeKit.MailboxAddress.Parse(settings.From));
        message.To.Add(MimeKit.MailboxAddress.Parse(recipient));
        message.Body = new MimeKit.TextPart("plain") { Text = preview.Body };
        bool transmissionMayHaveBegun = false;
        try
        {
            await client.ConnectAsync(
                settings.Host,
                settings.Port,
                settings.Security == "starttls"
                    ? MailKit.Security.SecureSocketOptions.StartTls
                    : MailKit.Security.SecureSocketOptions.SslOnConnect,
                token);
            // An empty username means the server is used without authentication.
            if (settings.Username.Length > 0)
                await client.AuthenticateAsync(settings.Username, settings.Password, token);
            // Any failure after this point is reported as unknown rather than refused, because the
            // server may already hold the message. Retrying blindly could send a duplicate.
            transmissionMayHaveBegun = true;
            await client.SendAsync(message, token);
            return new DueEmailOutcome(
                "accepted",
                "Accepted by the shop's email server. Inbox delivery is not confirmed.");
        }
        catch (MailKit.Net.Smtp.SmtpCommandException ex) when ((int)ex.StatusCode is >= 400 and <= 599)
        {
            return new DueEmailOutcome(
                "refused",
                $"Email server refused the message (SMTP {(int)ex.StatusCode}). Correct the connection/recipient or retry later. No server text or credentials are recorded.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            return transmissionMayHaveBegun
                ? new DueEmailOutcome(
                    "unknown",
                    "Outcome unknown after transmission began. Check the recipient before explicitly resolving or retrying; no automatic resend.")
                : new DueEmailOutcome(
                    "refused",
                    "Could not connect or authenticate securely. Check the network, server, certificate and shop-approved mail credentials; then retry.");
        }
    }
}
