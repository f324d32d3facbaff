/*
 * Validates packs of unsaved drafts and attached files before they are applied on another
 * computer. Read opens a drafts.json manifest, bounds its size, fingerprints the raw bytes with
 * SHA-256, deserializes it, then checks every text entry through ValidateEntries and every file
 * record through ValidateFile. ReadBlob later loads each file's .bin blob from a directory and
 * checks its length, checksum and content before returning the bytes. WriteNew only creates files
 * that do not already exist. Every rejection is a SidecarRequestException with code
 * DraftTransfer.Invalid.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal static class DraftTransferFormat
{
    /// <summary>
    /// The text limit applies to the UTF-8 byte total of all entry values together, not to each
    /// entry.
    /// </summary>
    internal const int MaximumTextBytes = 8388608;
    internal const int MaximumManifestBytes = 16777216;
    internal const int MaximumEntries = 1000;
    internal const string ManifestName = "drafts.json";
    /// <summary>
    /// Identity segment used inside the key patterns: 1 to 256 characters from letters, digits,
    /// colon, underscore, dot and hyphen.
    /// </summary>
    const string Identity = "[A-Za-z0-9:_.-]{1,256}";

    // A small whitelist prevents a trusted profile from becoming an arbitrary
    // browser-localStorage setter. Unknown keys stay on the source computer.
    static readonly Regex KeyPattern = new(
        "\\A(?:" +
        "editor\\.draft(?:\\.numbered-save)?|" +
        "gage\\.(?:edit|clone)\\.draft\\." + Identity + "|" +
        "calibration\\." + Identity + "\\.(?:draft|date-correction|result-correction|check-release)|" +
        "cal-files\\." + Identity + "|" +
        "instruction\\.draft|shop-settings\\.draft|shop-calendar\\.draft|calibration-start\\.draft|" +
        "status-rule\\.pending|(?:custody|usage|schedule)\\." + Identity + "\\.pending" +
        ")\\z",
        RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    /// <summary>
    /// The length cap is checked before the regex runs, so long strings never reach the matcher.
    /// For example, "gage.edit.draft.A1" matches, but "gage.edit.draft." fails because Identity
    /// needs at least one character.
    /// </summary>
    internal static bool IsDraftKey(string key) =>
        key.Length <= 560 &&
        KeyPattern.IsMatch(key);

    /// <summary>
    /// Produces uppercase hex, and callers compare with ordinal equality, so a stored checksum must
    /// also be uppercase to match.
    /// </summary>
    internal static string Hash(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    internal static void ValidateEntries(IReadOnlyList<DraftTextEntry> entries)
    {
        // The count and duplicate-key checks run before any per-entry work. Keys are compared
        // ordinally, so keys that differ only in case count as distinct.
        if (entries.Count > MaximumEntries ||
            entries.Select(e => e.Key).Distinct(StringComparer.Ordinal).Count() != entries.Count)
            throw Invalid("The draft pack has too many entries or duplicate keys.");

        // Running sum across all entries, so many small drafts can together exceed the pack limit.
        long total = 0;
        foreach (var entry in entries)
        {
            if (entry.Key is null || entry.Value is null || !IsDraftKey(entry.Key))
                throw Invalid("The draft pack contains an unsupported entry. No local work was replaced.");
            total += Encoding.UTF8.GetByteCount(entry.Value);
            // Short-circuit evaluation skips hashing once the total is over the limit.
            if (total > MaximumTextBytes || entry.Sha256 != Hash(entry.Value))
                throw Invalid("The draft pack's text size or checksum is invalid.");
            // The value must be JSON whose root is an object. Values such as "[]" or "42" parse
            // but are rejected.
            using var document = JsonDocument.Parse(entry.Value);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw Invalid("A draft is unreadable. Keep the original work for recovery.");
        }
    }

    internal static DraftTransferManifest Read(string manifestPath, out string fingerprint)
    {
        // The path must be fully qualified. The file name is compared case-insensitively, so
        // DRAFTS.JSON is also accepted.
        if (!Path.IsPathFullyQualified(manifestPath) ||
            !string.Equals(Path.GetFileName(manifestPath), ManifestName, StringComparison.OrdinalIgnoreCase))
            throw Invalid("Choose drafts.json from a trusted unsaved-work folder.");
        // FileShare.Read lets other readers open the file but blocks writers while it is being
        // read.
        using var file = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Two bytes is the smallest possible object, "{}". The upper bound also makes the int cast
        // below safe.
        if (file.Length < 2 || file.Length > MaximumManifestBytes)
            throw Invalid("The draft manifest size is invalid.");
        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        // The fingerprint covers exactly the bytes that were read, before deserialization.
        fingerprint = Convert.ToHexString(SHA256.HashData(bytes));
        // A manifest consisting of the literal null deserializes to null and is rejected here.
        var manifest = JsonSerializer.Deserialize<DraftTransferManifest>(bytes, Protocol.JsonOptions)
            ?? throw Invalid("The draft manifest is unreadable.");
        if (manifest.Version != 1 || string.IsNullOrWhiteSpace(manifest.ShopId) ||
            string.IsNullOrWhiteSpace(manifest.AccountId) ||
            string.IsNullOrWhiteSpace(manifest.SourceCommitId) ||
            manifest.Entries is null || manifest.Files is null || manifest.Files.Count > 100)
            throw Invalid("This draft pack format is not supported.");
        ValidateEntries(manifest.Entries);
        // File ids are Guids, so default equality detects duplicates.
        if (manifest.Files.Select(f => f.Id).Distinct().Count() != manifest.Files.Count)
            throw Invalid("The draft pack contains duplicate files.");
        foreach (var draft in manifest.Files) ValidateFile(draft);
        return manifest;
    }

    internal static void ValidateFile(FileDraft draft)
    {
        var destination = draft.Destination;
        // Photos may only go to "gage" or "new" destinations, and their size limit is smaller than
        // the evidence limit. Checksums must be 64 hex characters in either case. File names may
        // not contain slashes, backslashes, colons or control characters.
        if (draft.Id == Guid.Empty || !draft.Complete || destination is null ||
            destination.Kind is not ("gage" or "calibration" or "new" or "instruction" or "instruction-new") ||
            string.IsNullOrWhiteSpace(destination.Id) || destination.Id.Length > 256 ||
            destination.Revision?.Length > 256 ||
            draft.Purpose is not ("evidence" or "photo") ||
            (draft.Purpose == "photo" && destination.Kind is not ("gage" or "new")) ||
            draft.Length < 1 ||
            draft.Length > (draft.Purpose == "photo"
                ? 2097152
                : 26214400) ||
            draft.Sha256 is null || draft.Sha256.Length != 64 ||
            !draft.Sha256.All(Uri.IsHexDigit) || string.IsNullOrWhiteSpace(draft.Filename) ||
            draft.Filename.Length > 255 ||
            draft.Filename.IndexOfAny(['/', '\\', ':']) >= 0 ||
            draft.Filename.Any(char.IsControl) || string.IsNullOrWhiteSpace(draft.MimeType)
        ) throw Invalid("A received file's draft information is invalid.");
        // New-record destinations carry a non-empty Guid as their id and no revision.
        if (destination.Kind is "new" or "instruction-new" &&
            (!Guid.TryParse(destination.Id, out var optimisticId) || optimisticId == Guid.Empty ||
             destination.Revision is not null))
            throw Invalid("The new-record file destination is invalid.");
        // Because && binds tighter than ||, a saved gage or instruction needs a revision, and a
        // calibration's revision must equal its id.
        if (destination.Kind is ("gage" or "instruction") &&
            string.IsNullOrWhiteSpace(destination.Revision) ||
            destination.Kind == "calibration" && destination.Id != destination.Revision)
            throw Invalid("The saved-record file destination is invalid.");
    }

    /// <summary>
    /// The blob name is the id in "N" format (32 hex digits without hyphens) followed by ".bin".
    /// </summary>
    internal static string BlobPath(string directory, Guid id) => Path.Combine(directory, id.ToString("N") + ".bin");

    internal static byte[] ReadBlob(string directory, FileDraft draft)
    {
        using var blob = new FileStream(BlobPath(directory, draft.Id), FileMode.Open,
            FileAccess.Read, FileShare.Read);
        // The length is compared with the manifest before the blob is read, so a resized file is
        // rejected without allocating the buffer.
        if (blob.Length != draft.Length) throw Invalid("A draft file is incomplete or has changed size.");
        var bytes = new byte[draft.Length];
        blob.ReadExactly(bytes);
        // The comparison is ordinal against uppercase hex, so the manifest's Sha256 must be
        // uppercase to pass here.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != draft.Sha256)
            throw Invalid("A draft file is damaged.");
        // Runs after the checksum check, so the intake rules see only verified bytes.
        AttachmentIntake.Validate(draft.Filename, draft.MimeType, bytes);
        // The prefix test is case-sensitive; "Image/png" fails.
        if (draft.Purpose == "photo" && !draft.MimeType.StartsWith("image/", StringComparison.Ordinal))
            throw Invalid("A primary gage photo must be an image.");
        return bytes;
    }

    internal static void WriteNew(string path, byte[] bytes)
    {
        // CreateNew throws an IOException if the path already exists, so existing files are never
        // overwritten.
        using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        output.Write(bytes);
        // Flush(true) asks the operating system to write the bytes through to disk before
        // returning.
        output.Flush(true);
    }

    internal static SidecarRequestException Invalid(string message) => new("DraftTransfer.Invalid", message);
}
