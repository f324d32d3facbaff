/*
 * Delivers stored attachments, procedure and instruction documents and generated reports to the
 * user by saving a copy, opening a read-only cached copy, or attaching a PDF to a mail draft.
 * Every save goes through ExportContent, which asks for a destination, checks it, writes a
 * temporary sibling file and then moves it into place. Attachment bytes always pass through
 * CopyVerified, which reads fixed-size chunks from the store and checks the recorded length and
 * SHA-256. Open and EmailReport each write into a fresh GUID-named folder under the cache root,
 * and Cleanup later removes such folders once they are a week old.
 */
using System.Security.Cryptography;
using System.Diagnostics;
using System.ComponentModel;
using AllaVia.Store;

namespace AllaVia.Sidecar;

/// <summary>
/// Serves stored evidence by explicit user export or disposable user-open
/// cache. User cancellation is a successful non-write/non-launch result.
/// </summary>
internal sealed class AttachmentAccess(
    string cacheRoot,
    Func<string, string?>? chooseCopy = null,
    Action<string>? openCopy = null,
    Func<string, string, MailDraftResult>? composeMail = null)
{
    /// <summary>
    /// When supplied, the delegates replace the native save dialog, the shell launch and the mail
    /// draft, so these paths can run without a desktop.
    /// </summary>
    private readonly string cacheRoot = cacheRoot;
    private readonly Func<string, string?>? chooseCopy = chooseCopy;
    private readonly Action<string>? openCopy = openCopy;
    private readonly Func<string, string, MailDraftResult>? composeMail = composeMail;

    internal object Export(string storePath, RecordFileInfo file)
        => ExportContent(storePath, file.Filename,
            output => CopyVerified(storePath, file, output));

    internal object ExportInstruction(
        string storePath, string calibrationRevisionId, string instructionRevisionId,
        string filename)
        => ExportContent(storePath, filename, output =>
            StoreReader.CopyCalibrationInstructionDocument(
                storePath, calibrationRevisionId, instructionRevisionId, output));

    /// <summary>
    /// With allowOverwrite false, an existing destination is refused both before writing and again
    /// by the final move.
    /// </summary>
    internal object ExportReport(string storePath, string filename,
        byte[] bytes, bool allowOverwrite = true)
        => ExportContent(storePath, filename,
            output => output.Write(bytes), allowOverwrite);

    /// <summary>
    /// Returns Unavailable before touching disk when no composer is supplied and no compatible mail
    /// client is found.
    /// </summary>
    internal MailDraftResult EmailReport(string filename, byte[] bytes)
    {
        AttachmentIntake.Validate(filename, "application/pdf", bytes);
        if (composeMail is null && !NativeMailDraft.HasCompatibleClient())
        {
            return MailDraftResult.Unavailable;
        }
        // Old cache folders are pruned first, and a new GUID folder keeps a repeated report name
        // from colliding.
        Cleanup(DateTime.UtcNow);
        var directory = Path.Combine(Path.GetFullPath(cacheRoot),
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, filename);
        using (var output = new FileStream(path, FileMode.CreateNew,
                   FileAccess.Write, FileShare.None))
        {
            output.Write(bytes);
            output.Flush(true);
        }
        // The read-only attribute is also what Cleanup clears before it deletes the file.
        File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        return (composeMail ?? NativeMailDraft.Open)(path, filename);
    }

    internal object ExportProcedure(string storePath, string entityId,
        string revisionId, string filename)
        => ExportContent(storePath, filename, output =>
            StoreReader.CopyProcedureDocument(storePath, entityId, revisionId, output));

    private object ExportContent(string storePath, string filename,
        Action<Stream> copy, bool allowOverwrite = true)
    {
        // A null destination means the user cancelled, which is reported as a result rather than
        // an error.
        var destination = (chooseCopy ?? NativeFileDialogs.ChooseAttachmentCopy)(filename);
        if (destination is null)
        {
            return new { cancelled = true };
        }
        // Both paths are made absolute so the ordinal, case-insensitive comparison sees the same
        // form; for example, a relative name that resolves to the store file is refused.
        destination = Path.GetFullPath(destination);
        if (StringComparer.OrdinalIgnoreCase.Equals(
                destination, Path.GetFullPath(storePath)))
        {
            throw new SidecarRequestException("Files.Invalid",
                "Choose a different file. The working database cannot be replaced.");
        }
        if (!allowOverwrite && File.Exists(destination))
        {
            throw new SidecarRequestException("Files.Invalid",
                "Choose a new filename. Spreadsheet exports do not replace existing files.");
        }
        // The extension must match ignoring case: for "cert.pdf", "C:\x\cert.PDF" passes and
        // "cert.txt" fails, and an extensionless name needs an extensionless destination.
        var expectedExtension = Path.GetExtension(filename);
        if (!StringComparer.OrdinalIgnoreCase.Equals(
                Path.GetExtension(destination), expectedExtension))
        {
            throw new SidecarRequestException("Files.Invalid",
                expectedExtension.Length > 0
                    ? "Use a filename ending in " + expectedExtension + "."
                    : "Keep the original filename without a file extension.");
        }
        // The temporary file sits in the destination folder, so the final step is a move within
        // that folder and the destination only ever receives a complete copy.
        var temporary = Path.Combine(Path.GetDirectoryName(destination)!,
            ".allavia-copy-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var output = new FileStream(temporary, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None))
            {
                copy(output);
                output.Flush(true);
            }
            // If copy throws, this move never happens and the finally block removes the partial
            // temporary file; after a successful move no temporary file is left.
            File.Move(temporary, destination, allowOverwrite);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return new { saved = true };
    }

    internal object Open(string storePath, RecordFileInfo file)
    {
        // The filename is checked before it is joined to the cache path.
        AttachmentIntake.ValidateFilename(file.Filename, file.MimeType);
        var root = Path.GetFullPath(cacheRoot);
        Directory.CreateDirectory(root);
        var directory = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, file.Filename);
        WriteVerified(storePath, file, path);
        File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
        // Only Win32Exception is mapped to Files.OpenFailed; the verified read-only copy stays in
        // the cache until Cleanup.
        try { (openCopy ?? OpenDefault)(path); }
        catch (Win32Exception)
        {
            throw new SidecarRequestException("Files.OpenFailed",
                "Windows could not open this file. Set a default app for this file type, or use Preview / Save a copy.");
        }
        return new { opened = true };
    }

    private static void OpenDefault(string path)
    {
        // Disposing releases the process handle only; the launched app is not waited on.
        using var process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "open" });
    }

    /// <summary>
    /// Bounded, revision-verified in-memory content for inline preview.
    /// Reads in the same 256 KiB chunks as export/open.
    /// </summary>
    internal static byte[] ReadVerified(string storePath, RecordFileInfo file)
    {
        // The limit is 26,214,400 bytes, and a zero-length file is also refused.
        const long PreviewMaximum = 25 * 1024 * 1024;
        if (file.ByteLength < 1 || file.ByteLength > PreviewMaximum)
        {
            throw new SidecarRequestException("Files.PreviewUnavailable",
                "Preview supports files up to 25 MB. Use Open or Save a copy for this file.");
        }
        // The stream is presized to the recorded length; checked throws OverflowException if that
        // exceeds int range.
        using var buffer = new MemoryStream(checked((int)file.ByteLength));
        CopyVerified(storePath, file, buffer);
        return buffer.ToArray();
    }

    private static void WriteVerified(string storePath, RecordFileInfo file, string path)
    {
        using (var output = new FileStream(path, FileMode.CreateNew,
                   FileAccess.Write, FileShare.None))
        {
            CopyVerified(storePath, file, output);
            output.Flush(true);
        }
    }

    /// <summary>
    /// Chunks of 262,144 bytes are read until the recorded length is reached: 600,000 bytes arrive
    /// as 262,144, 262,144 and 75,712. An empty chunk or one overrunning the length throws, and the
    /// checked offset cast throws past int range.
    /// </summary>
    private static void CopyVerified(string storePath, RecordFileInfo file, Stream output)
    {
        if (file.IsMissing)
        {
            throw new SidecarRequestException("Files.Missing", "This file is missing from the record.");
        }
        using var incremental = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long offset = 0;
        while (offset < file.ByteLength)
        {
            var chunk = StoreReader.ReadAttachmentChunk(
                storePath, file.AttachmentRevisionId, checked((int)offset), 262144);
            if (chunk.Length == 0 || offset + chunk.Length > file.ByteLength)
            {
                throw new IOException("Attachment content does not match its recorded length.");
            }
            // Bytes reach output before the checksum is known, so a failed check can leave partial
            // output that the caller's own cleanup must discard.
            output.Write(chunk);
            incremental.AppendData(chunk);
            offset += chunk.Length;
        }
        // A null recorded checksum skips the comparison; hex case is ignored.
        if (file.Sha256 is not null
            && !StringComparer.OrdinalIgnoreCase.Equals(
                Convert.ToHexString(incremental.GetHashAndReset()), file.Sha256))
        {
            throw new IOException("Attachment content failed its recorded checksum.");
        }
    }

    /// <summary>
    /// Only GUID-named folders created more than seven days before utcNow are removed, and reparse
    /// points are skipped at every level.
    /// </summary>
    internal void Cleanup(DateTime utcNow)
    {
        if (!Directory.Exists(cacheRoot)
            || (File.GetAttributes(cacheRoot) & FileAttributes.ReparsePoint) != 0) return;
        foreach (var directory in Directory.EnumerateDirectories(cacheRoot))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _)
                || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0
                || Directory.GetCreationTimeUtc(directory) > utcNow.AddDays(-7)) continue;
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                try
                {
                    if ((File.GetAttributes(file)
                         & FileAttributes.ReparsePoint) != 0) continue;
                    // The read-only flag set by Open and EmailReport is cleared first so the
                    // delete can proceed.
                    File.SetAttributes(file,
                        File.GetAttributes(file) & ~FileAttributes.ReadOnly);
                    File.Delete(file);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The non-recursive delete fails while any file remains, so such a folder survives
            // until a later cleanup empties it.
            try { Directory.Delete(directory, false); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
