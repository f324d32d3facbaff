/*
 * Keeps files sent from a phone as draft files on disk, in a "file-drafts" folder with one
 * subfolder per save scope, and tracks them in memory by Guid. A caller reserves an empty draft
 * with Begin, which checks the declared purpose, filename, size and lowercase SHA-256. Write then
 * adds chunks strictly in order, and Finish checks the byte count and the hash before it marks the
 * draft complete. Only after that does Files list the draft. Close and CloseAll delete draft
 * files. Every member works on the shared dictionary under _gate, so calls from the transfer
 * threads and the desktop see one consistent set of drafts.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Importing;
using AllaVia.Store;

namespace AllaVia.Sidecar;

/// <summary>
/// One reserved draft. The declared metadata is fixed when Begin runs, while BytesWritten and
/// Complete change as Write and Finish succeed.
/// </summary>
internal sealed class FileDraft
{
    public Guid Id { get; init; }
    public string Scope { get; init; }
    public FileDestination Destination { get; init; }
    public string Purpose { get; init; }
    public string Filename { get; init; }
    public string MimeType { get; init; }
    public long Length { get; init; }
    public string Sha256 { get; init; }
    public string Path { get; init; }
    public long BytesWritten { get; set; }
    public bool Complete { get; set; }
}

internal sealed class FileDestination
{
    public string Kind { get; init; }
    public string Id { get; init; }
    public int Revision { get; init; }
}

internal sealed class AttachmentDraftStore : IDisposable
{
    /// <summary>
    /// Total for all drafts of one scope. Four 25 MiB files reach exactly 100 MiB and are accepted;
    /// a fifth is refused because Begin tests for strictly greater than.
    /// </summary>
    private const long MaximumTransferBytes = 100L * 1024 * 1024;
    /// <summary>
    /// Photos must pass both this limit and FileLimit.
    /// </summary>
    private const long PhotoLimit = 2L * 1024 * 1024;
    private const long FileLimit = 25L * 1024 * 1024;
    private readonly object _gate = new();
    private readonly Dictionary<Guid, FileDraft> _files = new();
    private readonly string _root;
    private bool _closed;
    private bool _swept;

    public AttachmentDraftStore(string persistentRoot)
    {
        _root = Path.Combine(persistentRoot, "file-drafts");
        Directory.CreateDirectory(_root);
        // This check runs after CreateDirectory, so a link that already sat at the path is also
        // refused before any draft is written under it.
        if (File.GetAttributes(_root).HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("Draft storage must not use a symbolic link or junction.");
        Security.RestrictToUser(_root);
    }

    /// <summary>
    /// Returns a completed default photo draft for this scope and evidence id. It reuses a finished
    /// draft whose file still exists. Otherwise it creates a fresh draft from DefaultToolPhoto's
    /// bytes, hashing them first so that Finish's checksum comparison has the value to match.
    /// </summary>
    public FileDraft DefaultPhotoDraft(string scope, string evidenceDraftId)
    {
        lock (_gate)
        {
            foreach (var file in _files.Values.Where(candidate =>
                         candidate.Scope == scope
                         && candidate.Destination.Kind == "evidence"
                         && candidate.Destination.Id == evidenceDraftId))
            {
                if (file.Purpose != "photo") continue;
                // A draft is reused only if it is complete, nonempty and still on disk. Any other
                // matching photo draft is treated as stale and is deleted before a new one is
                // made.
                if (file.Complete && file.Length>0 && File.Exists(file.Path)) return file;
                Close(file.Id);
                break;
            }
        }
        // _gate is released here on purpose. Begin, Write and Finish each take the lock again
        // themselves.
        var bytes = DefaultToolPhoto.Read();
        try
        {
            var file = Begin(scope, new FileDestination
            {
                Kind = "evidence",
                Id = evidenceDraftId,
                Revision = -1,
            }, "photo", DefaultToolPhoto.Filename,
                DefaultToolPhoto.MimeType, bytes.Length,
                Convert.ToHexStringLower(SHA256.HashData(bytes)));
            Write(file.Id, scope, 0, bytes);
            return Finish(file.Id, scope);
        }
        finally
        {
            // The photo buffer is cleared whether Begin, Write or Finish succeeds or throws.
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Reserves a draft and creates its empty file. It throws SidecarRequestException with code
    /// Files.Invalid for bad input and Files.Limit for quota breaches. No dictionary entry exists
    /// until every check and every file operation has succeeded.
    /// </summary>
    public FileDraft Begin(
        string scope,
        FileDestination destination,
        string purpose,
        string filename,
        string mimeType,
        long length,
        string sha256)
    {
        if (purpose != "photo" && purpose != "evidence")
            throw new SidecarRequestException("Files.Invalid", "Unsupported destination category.");
        // Photos must target a gage or an evidence draft and use one of four image MIME types.
        // Evidence may target a gage or a calibration. The filename must be 1 to 255 characters,
        // must have no directory part and must contain no control characters.
        if (purpose == "photo" && (destination.Kind is not ("gage" or "evidence") || mimeType is not ("image/jpeg" or "image/png" or "image/webp" or "image/gif")) ||
            purpose == "evidence" && destination.Kind is not ("gage" or "calibration") ||
            filename.Length is < 1 or > 255 || filename != Path.GetFileName(filename) ||
            filename.Any(ch => ch < 32 || ch == 127))
            throw new SidecarRequestException("Files.Invalid", "Choose a supported gage file and filename.");
        // The hash must be exactly 64 lowercase hex digits, because Finish compares it ordinally
        // with a lowercase digest.
        if (length <= 0 || length > FileLimit || purpose == "photo" && length > PhotoLimit ||
            sha256.Length != 64 || !sha256.All(ch => char.IsAsciiHexDigit(ch) && !char.IsAsciiLetterUpper(ch)))
            throw new SidecarRequestException("Files.Invalid", "The computer's file hash or size was invalid.");
        lock (_gate)
        {
            // A scope with no drafts yet deletes other scopes' drafts the first time this runs.
            // Once _swept is set, the sweep is skipped.
            if (!_swept && !_files.Values.Any(existing => existing.Scope == scope))
            {
                _swept = true;
                foreach (var existingId in _files.Keys.ToArray()) Close(existingId);
            }
            // The count covers every draft in the scope, whatever its purpose. A photo request
            // fails if any draft already exists, and an evidence request fails at 20 drafts.
            if (_files.Values.Count(existing => existing.Scope == scope) >= (purpose == "photo" ? 1 : 20))
                throw new SidecarRequestException(
                    "Files.Limit",
                    purpose == "photo"
                        ? "A gage can't have more than one pending default photo in this session."
                        : "This save session has reached its file limit. Save or discard its draft files first.");
            if (_files.Values.Where(existing => existing.Scope == scope).Sum(existing => existing.Length) + length > MaximumTransferBytes)
                throw new SidecarRequestException("Files.Limit", "This save session's files are too large together.");
            var id = Guid.NewGuid();
            // GetFullPath resolves ".." segments inside scope. The prefix test then rejects a
            // scope that leaves _root, and also an empty scope, because that resolves to _root
            // itself without a trailing separator.
            var directory = Path.GetFullPath(Path.Combine(_root, scope));
            if (!directory.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("File draft path escaped local storage.");
            var @default = destination.Kind == "gage" && purpose == "photo";
            Directory.CreateDirectory(directory);
            // Clears attributes such as read-only first, so that WriteAllText can replace the
            // session.json left by an earlier draft in the same scope.
            if (File.Exists(Path.Combine(directory, "session.json")))
                File.SetAttributes(Path.Combine(directory, "session.json"), FileAttributes.Normal);
            File.WriteAllText(Path.Combine(directory, "session.json"),
                JsonSerializer.Serialize(new { id = scope, destination, createdAt = Timestamp.Now() }));
            // Gage photos get a ".default.draft" suffix and everything else gets ".draft". The
            // name is always the new Guid.
            var path = Path.Combine(directory, id + (@default ? ".default.draft" : ".draft"));
            // Creates a zero-length file and closes the handle straight away. Write later opens it
            // with FileMode.Open and relies on its length being zero at offset 0.
            using (File.Create(path)) { }
            Security.RestrictToUser(directory);
            Security.RestrictToUser(path);
            var file = new FileDraft
            {
                Id = id,
                Scope = scope,
                Destination = destination,
                Purpose = purpose,
                Filename = filename,
                MimeType = mimeType,
                Length = length,
                Sha256 = sha256,
                Path = path,
            };
            _files[id] = file;
            return file;
        }
    }

    /// <summary>
    /// Writes one chunk at offset and returns 0 when the chunk was shorter than 256 KiB or the file
    /// is now full. Otherwise it returns 256 KiB.
    /// </summary>
    public int Write(Guid id, string scope, long offset, byte[] bytes)
    {
        // Chunks must hold 1 to 262144 bytes.
        if (bytes.Length is < 1 or > 256 * 1024)
            throw new SidecarRequestException("Files.Invalid", "File transfer chunk size was invalid.");
        lock (_gate)
        {
            var file = Existing(id, scope);
            // This rejects every write once the file is full, because any chunk has at least one
            // byte.
            if (file.BytesWritten + bytes.Length > file.Length)
                throw new SidecarRequestException("Files.Invalid", "The phone sent more data than its computer-issued file allowance.");
            // Offset must equal BytesWritten. For example, with Length 300000 and one 262144-byte
            // chunk stored, the next call must use offset 262144 and may send up to 37856 bytes.
            if ((file.BytesWritten == file.Length) != (offset == file.Length) ||
                (file.BytesWritten < file.Length && offset != file.BytesWritten))
                throw new SidecarRequestException("Files.Invalid", "The file transfer lost its sequence. No saved record changed.");
            // A file that already has data at offset 0 means the reserved name held content before
            // this transfer, so the draft is not overwritten.
            if (offset == 0 && new FileInfo(file.Path).Length != 0)
                throw new SidecarRequestException("Files.Invalid", "The private file name matched existing data. Start the transfer again.");
            // FileShare.None keeps other handles out during the write. WriteThrough together with
            // Flush(true) pushes the bytes to disk before BytesWritten moves on. If the write
            // throws, the counter stays where it was.
            using var input = new FileStream(
                file.Path,
                new FileStreamOptions
                {
                    Access = FileAccess.Write,
                    Mode = FileMode.Open,
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough,
                });
            input.Seek(offset, SeekOrigin.Begin);
            input.Write(bytes);
            input.Flush(true);
            file.BytesWritten += bytes.Length;
            return bytes.Length < 256 * 1024 ? 0 : (int)(file.BytesWritten == file.Length ? 0 : 256 * 1024);
        }
    }

    public FileDraft Finish(Guid id, string scope)
    {
        lock (_gate)
        {
            var file = Existing(id, scope);
            // Finish can be repeated; a completed draft is returned without hashing again.
            if (file.Complete) return file;
            // Both the in-memory count and the real file length must match the declared Length
            // before the contents are hashed.
            if (file.BytesWritten != file.Length || new FileInfo(file.Path).Length != file.Length) throw new SidecarRequestException("Files.Invalid", "The file transfer was incomplete.");
            using var sha = SHA256.Create();
            using var input = File.OpenRead(file.Path);
            // Hashes the stored bytes, not the chunks as they arrived, so a change on disk after
            // Write also fails here.
            if (!Convert.ToHexStringLower(sha.ComputeHash(input)).Equals(file.Sha256, StringComparison.Ordinal))
                throw new SidecarRequestException("Files.Invalid", "The phone file's checksum didn't match the original request.");
            file.Complete = true;
            return file;
        }
    }

    public FileDraft[] Files(string scope)
    {
        // Lists only completed drafts, sorted by filename without regard to case.
        lock (_gate)
            return _files.Values.Where(file => file.Scope == scope && file.Complete).OrderBy(file => file.Filename, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Does nothing for an unknown id. Otherwise it forgets the draft and deletes its file.
    /// TryDelete ignores delete failures, so the entry is removed even if the file stays.
    /// </summary>
    public void Close(Guid id)
    {
        lock (_gate)
        {
            if (!_files.TryGetValue(id, out var file)) return;
            _files.Remove(id);
            var directory = Path.GetDirectoryName(file.Path)!;
            TryDelete(file.Path);
            // The directory is deleted only when session.json is its only entry left.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any(entry => Path.GetFileName(entry) != "session.json"))
            {
                TryDelete(Path.Combine(directory, "session.json"));
                Directory.Delete(directory);
            }
        }
    }

    public void CloseAll()
    {
        lock (_gate)
        {
            if (_closed) return;
            _closed = true;
            // Takes a copy of the keys because Close removes entries. The nested lock is the same
            // monitor, which the thread already holds.
            foreach (var id in _files.Keys.ToArray()) Close(id);
        }
    }

    public void Dispose() => CloseAll();

    private FileDraft Existing(Guid id, string scope)
    {
        // An unknown id and an id from another scope give the same error, so one scope cannot
        // write to or finish another scope's draft.
        if (!_files.TryGetValue(id, out var file) || file.Scope != scope) throw new SidecarRequestException("Files.Invalid", "The file transfer ended. Send the file again.");
        return file;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
