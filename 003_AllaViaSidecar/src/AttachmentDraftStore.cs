using System.Text.Json;
using System.Security.Cryptography;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed record FileDraft(
    Guid Id,
    string Scope,
    FileDestination Destination,
    string Purpose,
    string Filename,
    string MimeType,
    int Length,
    string Sha256,
    DateTimeOffset CreatedUtc,
    bool Complete = false);

internal sealed record FileDestination(string Kind, string Id, string? Revision);

internal sealed class AttachmentDraftStore
{
    private readonly string root;
    internal const int ChunkBytes = 256 * 1024;
    private readonly object gate = new();

    internal AttachmentDraftStore(string root)
    {
        this.root = Path.GetFullPath(root);
        Directory.CreateDirectory(this.root);
    }

    /// <summary>
    /// The path is upper-cased, so case-only spellings of the same database path share one scope.
    /// The newline keeps path and identity from running together.
    /// </summary>
    internal static string Scope(string path, string shopIdentity) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            Path.GetFullPath(path).ToUpperInvariant() + "\n" + shopIdentity)));

    internal FileDraft Begin(string scope, FileDestination destination, string purpose,
        string filename, string mime, int length, string sha256)
    {
        lock (gate)
        {
            if (purpose is not ("evidence" or "photo") ||
                purpose == "photo" && destination.Kind == "calibration")
                throw new SidecarRequestException("Files.Invalid",
                    "Choose an evidence file or primary gage photo.");
            // Photos are capped at 2 MiB and evidence at 25 MiB. The checksum must be 64 hex
            // digits, and it is stored upper-case to match Convert.ToHexString.
            if (length < 1 || length > (purpose == "photo" ? 2 * 1024 * 1024 : 25 * 1024 * 1024) ||
                sha256.Length != 64 || !sha256.All(Uri.IsHexDigit))
                throw new SidecarRequestException("Files.Invalid",
                    "The file size or checksum is invalid.");
            if (string.IsNullOrWhiteSpace(filename) || filename.Length > 255 ||
                filename.IndexOfAny(['/', '\\', ':']) >= 0 || filename.Any(char.IsControl))
                throw new SidecarRequestException("Files.Invalid", "The file name is invalid.");
            var existing = ReadManifests().ToArray();
            // Store-wide cap across all scopes: 100 drafts and 1 GiB.
            if (existing.Length >= 100 || existing.Sum(file => (long)file.Length) + length > 1024L * 1024 * 1024)
                throw new SidecarRequestException("Files.Invalid",
                    "Local file drafts are full. Save or discard received files before sending more.");
            var record = existing.Where(file => file.Scope == scope && file.Destination == destination)
                .ToArray();
            // Only one primary photo draft may exist per scope and destination.
            if (purpose == "photo" && record.Any(file => file.Purpose == "photo"))
                throw new SidecarRequestException("Files.Invalid",
                    "A primary photo draft already exists. Save or discard it before receiving another.");
            if (record.Length >= 10 || record.Sum(file => (long)file.Length) + length > 100L * 1024 * 1024)
                throw new SidecarRequestException("Files.Invalid",
                    "This draft already holds 10 files or 100 MiB. Save or discard them first.");
            var draft = new FileDraft(Guid.NewGuid(), scope, destination, purpose, filename,
                mime, length, sha256.ToUpperInvariant(), DateTimeOffset.UtcNow);
            // The empty data file is created before the manifest, so every listed draft has a file
            // to append into. CreateNew fails rather than reuse an existing file.
            using (var data = new FileStream(DataPath(draft.Id), FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                data.Flush(true);
            }
            WriteManifest(draft);
            return draft;
        }
    }

    internal int Write(Guid id, string scope, int offset, byte[] bytes)
    {
        lock (gate)
        {
            var draft = Get(id, scope);
            if (draft.Complete || offset < 0 || bytes.Length is < 1 or > ChunkBytes ||
                (long)offset + bytes.Length > draft.Length)
                throw new SidecarRequestException("Files.Invalid", "Invalid or completed file transfer chunk.");
            using var file = new FileStream(DataPath(id), FileMode.Open, FileAccess.ReadWrite,
                FileShare.None);
            // A chunk inside the received range is a retry. It must match the stored bytes exactly
            // and changes nothing.
            if (offset < file.Length)
            {
                // A chunk that straddles the current end would be part retry and part new data, so
                // it is refused.
                if (offset + bytes.Length > file.Length)
                    throw new SidecarRequestException("Files.Invalid", "Overlapping file chunk.");
                file.Position = offset;
                var existing = new byte[bytes.Length];
                file.ReadExactly(existing);
                if (!existing.AsSpan().SequenceEqual(bytes))
                    throw new SidecarRequestException("Files.Invalid",
                        "A retried file chunk has different bytes.");
                // Returns the received length so the sender can resume. For example, a 256 KiB
                // retry at offset 0 of a 512 KiB file returns 524288.
                return checked((int)file.Length);
            }
            // Gaps are refused, so the data file is always one contiguous prefix of the upload.
            if (offset != file.Length)
                throw new SidecarRequestException("Files.Invalid", "Resume from the last received file offset.");
            file.Position = offset;
            file.Write(bytes);
            file.Flush(true);
            return checked((int)file.Length);
        }
    }

    internal FileDraft Finish(Guid id, string scope)
    {
        lock (gate)
        {
            var draft = Get(id, scope);
            var bytes = VerifiedBytes(draft);
            AttachmentIntake.Validate(draft.Filename, draft.MimeType, bytes);
            if (draft.Purpose == "photo" && !draft.MimeType.StartsWith("image/", StringComparison.Ordinal))
                throw new SidecarRequestException("Files.Invalid",
                    "A primary gage photo must be an image.");
            // A draft is only marked complete after its length, checksum and content checks pass.
            draft = draft with { Complete = true };
            WriteManifest(draft);
            return draft;
        }
    }

    internal FileDraft Get(Guid id, string scope)
    {
        var manifest = new FileInfo(ManifestPath(id));
        if (!manifest.Exists || manifest.Length > 8192)
            throw new SidecarRequestException("Files.Invalid", "The received draft is unavailable.");
        var draft = JsonSerializer.Deserialize<FileDraft>(File.ReadAllText(manifest.FullName),
            Protocol.JsonOptions) ?? throw new SidecarRequestException("Files.Invalid",
            "The received draft is invalid.");
        // 25 MiB is the largest size Begin allows. A scope mismatch means the draft was made for
        // another database.
        if (draft.Id != id || draft.Scope != scope || draft.Length is < 1 or > 25 * 1024 * 1024)
            throw new SidecarRequestException("Files.Invalid",
                "This received draft belongs to another database or is invalid.");
        return draft;
    }

    internal IReadOnlyList<FileDraft> List(string scope, FileDestination destination)
    {
        // Matches on Kind and Id only, unlike Read, which compares the whole destination. Drafts
        // bound to an older destination value still list and can be rebound.
        lock (gate)
            return ReadManifests().Where(file => file.Scope == scope &&
                file.Destination.Kind == destination.Kind && file.Destination.Id == destination.Id)
                .ToArray();
    }

    internal int ReceivedLength(Guid id, string scope)
    {
        lock (gate)
        {
            var draft = Get(id, scope);
            var actual = new FileInfo(DataPath(id)).Length;
            if (actual < 0 || actual > draft.Length)
                throw new SidecarRequestException("Files.Invalid", "The received document length is invalid.");
            return checked((int)actual);
        }
    }

    internal byte[] Read(Guid id, string scope, FileDestination destination)
    {
        lock (gate)
        {
            var draft = Get(id, scope);
            // Incomplete drafts, or drafts bound to a different destination value, are never
            // returned for saving.
            if (!draft.Complete || draft.Destination != destination)
                throw new SidecarRequestException("Files.Invalid",
                    "This file was received for another record revision. Recover it for review before saving.");
            return VerifiedBytes(draft);
        }
    }

    internal void Discard(Guid id, string scope)
    {
        lock (gate)
        {
            Get(id, scope);
            File.Delete(DataPath(id));
            File.Delete(ManifestPath(id));
        }
    }

    internal bool DiscardInstruction(Guid id, string scope, FileDestination destination)
    {
        lock (gate)
        {
            // After a save, a retry may find its matching pending
            // attachment but an already removed draft. That is an
            // idempotent no-op.
            if (!File.Exists(ManifestPath(id)) && !File.Exists(DataPath(id))) return false;
            var draft = Get(id, scope);
            // Only evidence drafts for this exact destination may be discarded through an
            // instruction.
            if (draft.Destination != destination || draft.Purpose != "evidence")
                throw new SidecarRequestException("Files.Invalid",
                    "This upload belongs to another instruction draft.");
            Discard(id, scope);
            return true;
        }
    }

    internal void Rebind(Guid id, string scope, FileDestination destination)
    {
        lock (gate)
        {
            var draft = Get(id, scope);
            // Rebinding may change the destination's other fields but never its Kind or Id.
            if (draft.Destination.Kind != destination.Kind || draft.Destination.Id != destination.Id)
                throw new SidecarRequestException("Files.Invalid",
                    "A recovered file cannot be moved to another record.");
            WriteManifest(draft with { Destination = destination });
        }
    }

    internal int CleanupAbandoned(string scope, DateTimeOffset now)
    {
        lock (gate)
        {
            // Only incomplete drafts older than seven days are removed, at most 100 per call.
            var stale = ReadManifests().Where(file => file.Scope == scope &&
                    !file.Complete && file.CreatedUtc < now.AddDays(-7)).Take(100).ToArray();
            foreach (var file in stale) Discard(file.Id, scope);
            return stale.Length;
        }
    }

    internal IReadOnlyList<FileDraft> CopyForTransfer(string scope, string destination)
    {
        lock (gate)
        {
            var files = ReadManifests().Where(file => file.Scope == scope).ToArray();
            // A pack is all-or-nothing for a scope. Any unfinished upload stops the copy before
            // any blob is written.
            if (files.Any(file => !file.Complete))
                throw DraftTransferFormat.Invalid(
                    "Finish or discard incomplete file uploads before copying unsaved work. Nothing was discarded.");
            foreach (var file in files)
            {
                DraftTransferFormat.ValidateFile(file);
                var bytes = VerifiedBytes(file);
                // Recovery must never package unsafe bytes under the
                // original extension, or another user could execute them.
                AttachmentIntake.Validate(file.Filename, file.MimeType, bytes);
                DraftTransferFormat.WriteNew(DraftTransferFormat.BlobPath(destination, file.Id), bytes);
            }
            return files;
        }
    }

    internal int CheckTransfer(string scope, IReadOnlyList<FileDraft> files, string source)
    {
        lock (gate)
        {
            var current = ReadManifests().ToArray();
            var additions = new List<FileDraft>();
            foreach (var file in files)
            {
                DraftTransferFormat.ValidateFile(file);
                DraftTransferFormat.ReadBlob(source, file);
                var local = file with { Scope = scope };
                // An identical draft with the same ID counts as already recovered. It is only
                // re-verified, not replaced.
                var existing = current.FirstOrDefault(candidate => candidate.Id == local.Id);
                if (existing is not null)
                {
                    if (existing != local)
                        throw DraftTransferFormat.Invalid(
                            "A different local file draft already has this ID. Nothing will be replaced.");
                    VerifiedBytes(existing);
                    continue;
                }
                // A data or manifest file without a readable matching manifest still blocks the
                // ID, so leftovers are never overwritten.
                if (File.Exists(DataPath(local.Id)) || File.Exists(ManifestPath(local.Id)))
                    throw DraftTransferFormat.Invalid(
                        "An unfinished local recovery already uses this file ID. Keep it for recovery; nothing will be replaced.");
                additions.Add(local);
            }
            var combined = current.Concat(additions).ToArray();
            // Totals include the additions, so the limits use > here where Begin uses >=. For
            // example, 99 existing plus 1 added is exactly 100 and passes.
            if (combined.Length > 100 || combined.Sum(file => (long)file.Length) > 1024L * 1024 * 1024)
                throw DraftTransferFormat.Invalid(
                    "Local file drafts are full. Save or discard existing work before recovering this pack.");
            // These are the same per-record limits as Begin: 10 files, 100 MiB and one photo per
            // scope and destination.
            foreach (var record in combined.GroupBy(file => (file.Scope, file.Destination)))
                if (record.Count() > 10 || record.Sum(file => (long)file.Length) > 100L * 1024 * 1024 ||
                    record.Count(file => file.Purpose == "photo") > 1)
                    throw DraftTransferFormat.Invalid(
                        "Recovery would exceed a record's file-draft limits. Existing drafts were not changed.");
            return additions.Count;
        }
    }

    internal int RestoreTransfer(string scope, IReadOnlyList<FileDraft> files, string source)
    {
        lock (gate)
        {
            CheckTransfer(scope, files, source);
            // Staging sits inside the root so each File.Move below is a rename on the same volume.
            // ReadManifests only lists top-level *.json, so staged manifests stay invisible until
            // moved.
            var staging = Path.Combine(root, ".draft-restore-" + Guid.NewGuid().ToString("N") +
                ".partial");
            var committed = new List<string>();
            try
            {
                Directory.CreateDirectory(staging);
                // This skips the same IDs CheckTransfer accepted as already-identical drafts, so
                // rerunning a restore adds nothing twice.
                var additions = files.Where(file => !File.Exists(ManifestPath(file.Id)))
                    .Select(file => file with { Scope = scope }).ToArray();
                foreach (var file in additions)
                {
                    DraftTransferFormat.WriteNew(DraftTransferFormat.BlobPath(staging, file.Id),
                        DraftTransferFormat.ReadBlob(source, file));
                    DraftTransferFormat.WriteNew(Path.Combine(staging, file.Id.ToString("N") + ".json"),
                        JsonSerializer.SerializeToUtf8Bytes(file, Protocol.JsonOptions));
                }
                // Nothing is moved until every blob and manifest is staged. Each data file is
                // moved before its manifest, so a manifest never points at a missing data file.
                foreach (var file in additions)
                {
                    File.Move(DraftTransferFormat.BlobPath(staging, file.Id), DataPath(file.Id));
                    committed.Add(DataPath(file.Id));
                    File.Move(Path.Combine(staging, file.Id.ToString("N") + ".json"),
                        ManifestPath(file.Id));
                    committed.Add(ManifestPath(file.Id));
                }
                return additions.Length;
            }
            catch
            {
                // Rollback deletes in reverse, removing each manifest before its data file. Delete
                // errors are swallowed so the original failure is rethrown.
                foreach (var path in committed.AsEnumerable().Reverse())
                    try { File.Delete(path); } catch (Exception error)
                        when (error is IOException or UnauthorizedAccessException) { }
                throw;
            }
            finally
            {
                try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private byte[] VerifiedBytes(FileDraft draft)
    {
        using var input = File.OpenRead(DataPath(draft.Id));
        // A short data file means the transfer is unfinished, not corrupt, so the sender is told
        // to resume.
        if (input.Length != draft.Length)
            throw new SidecarRequestException("Files.Invalid", "The file is incomplete; resume the transfer.");
        var bytes = new byte[draft.Length];
        input.ReadExactly(bytes);
        // Both sides are upper-case hex, so the ordinal comparison is exact.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != draft.Sha256)
            throw new SidecarRequestException("Files.Invalid",
                "The received file failed its checksum; send it again.");
        return bytes;
    }

    private IEnumerable<FileDraft> ReadManifests()
    {
        foreach (var path in Directory.EnumerateFiles(root, "*.json"))
        {
            // Skips files not named by a 32-digit GUID. Also skips manifests whose Id differs from
            // their file name.
            if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N",
                out var id)) continue;
            // An oversized manifest stops every caller instead of being skipped, so it is left in
            // place for recovery.
            if (new FileInfo(path).Length > 8192)
                throw new SidecarRequestException("Files.Invalid",
                    "A local file draft is invalid; keep it for recovery.");
            var draft = JsonSerializer.Deserialize<FileDraft>(File.ReadAllText(path),
                Protocol.JsonOptions);
            if (draft is not null && draft.Id == id) yield return draft;
        }
    }

    private void WriteManifest(FileDraft draft)
    {
        var path = ManifestPath(draft.Id);
        // The manifest is written to a temporary file, flushed to disk, then moved over the old
        // one, so readers never see a half-written manifest.
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write,
            FileShare.None))
        {
            JsonSerializer.Serialize(stream, draft, Protocol.JsonOptions);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    private string ManifestPath(Guid id) => Path.Combine(root, id.ToString("N") + ".json");
    private string DataPath(Guid id) => Path.Combine(root, id.ToString("N") + ".bin");
}
