using System.IO.Compression;
using System.Security.Cryptography;

namespace AllaVia.Sidecar;

/// <summary>
/// Everything is built in a staging folder beside the target. It is swapped in only after every
/// file passes its size and hash checks, so a failed or cancelled run leaves the current
/// installation in place.
/// </summary>
internal static class LocalAiInstaller
{
    // The exact archived llama.cpp Windows CPU build and Qwen3.5 4B files.
    internal const long RuntimeBytes = 19_537_886;
    internal const string RuntimeHash = "37B3EFCF962847CA869745FD4CCF7F5E7E8DACFEFF9FA3523B4CA8CDC66D632B";
    internal const string RuntimeUrl = "https://github.com/ggml-org/llama.cpp/releases/download/b11669/llama-b11669-bin-win-cpu-x64.zip";
    internal const string ModelBase = "https://huggingface.co/bartowski/Qwen_Qwen3.5-4B-GGUF/resolve/4168f45a16a1290d65a4ec0fa312ae917a4c15d6/";
    /// <summary>
    /// Total bytes fetched by one online install. The sum is 19,537,886 + 3,013,027,808 +
    /// 672,423,488 = 3,704,989,182.
    /// </summary>
    internal static long DownloadBytes => RuntimeBytes + LocalAiProfile.Qwen35Four.Bytes
        + LocalAiProfile.Qwen35Four.Vision.Bytes;

    internal static async Task<string?> InstallAsync(
        LocalAiPack destination, string? sourceDirectory, Action<string> progress, CancellationToken token)
    {
        // Only a pack laid out exactly as LocalAiPack.At would place it under this root may be
        // replaced. Any other destination is refused.
        var root = Path.GetFullPath(Path.GetDirectoryName(destination.RuntimeDirectory)!);
        var expected = LocalAiPack.At(root);
        if (destination != expected)
            throw new InvalidDataException(
                "This development model location cannot be replaced by the installer.");
        var parent = Path.GetDirectoryName(root)!;
        Directory.CreateDirectory(parent);
        // The lock is held until the outer finally, so staging, promotion and cleanup of two
        // installs never overlap.
        var lease = AcquireLease(parent);
        try
        {
            // Promote moves the current install to this name. An existing one would make that move
            // collide, so refuse before downloading anything.
            var backup = root + ".previous";
            if (Directory.Exists(backup) || System.IO.File.Exists(backup))
                throw new InvalidDataException(
                    "Previous AI files are still at " + backup
                    + ". Move or remove that folder before repairing again. The current installation is unchanged.");
            // This leaves headroom beyond the roughly 3.7 GB of downloads.
            if (new DriveInfo(Path.GetPathRoot(parent)!).AvailableFreeSpace < 5_000_000_000)
                throw new InvalidDataException(
                    "Free at least 5 GB on the installation drive before installing local AI.");
            // The stage shares the root's parent, so promotion is a rename on one volume.
            // RemoveStage deletes only names with this prefix.
            var stage = Path.Combine(parent, ".install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            Exception? failure = null;
            try
            {
                var pack = LocalAiPack.At(stage);
                Directory.CreateDirectory(pack.RuntimeDirectory);
                if (sourceDirectory is null)
                {
                    // Redirects are followed by hand in Download so every hop's host is checked.
                    // The client timeout is off because Download applies its own overall and
                    // per-read limits.
                    using var handler = new SocketsHttpHandler
                    {
                        AllowAutoRedirect = false,
                        ConnectTimeout = TimeSpan.FromSeconds(30)
                    };
                    using var client = new HttpClient(handler)
                    {
                        Timeout = Timeout.InfiniteTimeSpan
                    };
                    var archive = Path.Combine(stage, "runtime.zip");
                    await Download(client, new(RuntimeUrl),
                        archive, RuntimeBytes, RuntimeHash, "AI program", progress, token);
                    // The archive is extracted and deleted before the models arrive, so it is
                    // never promoted with the installation.
                    ExtractRuntime(archive, pack.RuntimeDirectory);
                    File.Delete(archive);
                    await Download(client, new(ModelBase + "Qwen_Qwen3.5-4B-Q4_K_M.gguf"), pack.ModelPath,
                        pack.Specification.Bytes, pack.Specification.Sha256, "Language model", progress, token);
                    await Download(client, new(ModelBase + "mmproj-Qwen_Qwen3.5-4B-f16.gguf"), pack.ProjectorPath,
                        pack.Specification.Vision.Bytes, pack.Specification.Vision.Sha256, "Certificate image model",
                        progress, token);
                }
                else
                {
                    progress("Copying the selected AI files…");
                    // The source folder is read with the same layout as an installed pack. Models
                    // must match their exact sizes, while runtime files here are only bounded to
                    // 100 MB each.
                    var source = LocalAiPack.At(Path.GetFullPath(sourceDirectory));
                    await Copy(source.ModelPath, pack.ModelPath, pack.Specification.Bytes, token);
                    await Copy(source.ProjectorPath, pack.ProjectorPath,
                        pack.Specification.Vision.Bytes, token);
                    foreach (var file in LocalAiPack.RuntimeHashes().Keys
                        .Append("LICENSE-LLVM-OpenMP"))
                        await Copy(Path.Combine(source.RuntimeDirectory, file),
                            Path.Combine(pack.RuntimeDirectory, file),
                            100L * 1024 * 1024, token, exact: false);
                }
                // Copied and downloaded files both pass this verification before anything is
                // promoted.
                progress("Verifying the complete AI installation…");
                await pack.VerifyAsync(token);
                await pack.VerifyVisionAsync(token);
                using (var notices = typeof(LocalAiInstaller).Assembly
                    .GetManifestResourceStream("AllaVia.AiNotices")!)
                using (var output = File.Create(Path.Combine(stage, "AI-NOTICES.txt")))
                    await notices.CopyToAsync(output, token);
                // This is the last cancellation point, so the directory swap is never interrupted
                // by the token.
                token.ThrowIfCancellationRequested();
                // Returns where the previous installation was kept, or null when there was none.
                return Promote(stage, root);
            }
            catch (Exception exception)
            {
                // The failure is kept so that a cleanup error below can carry its message and wrap
                // both exceptions.
                failure = exception;
                throw;
            }
            finally
            {
                try
                {
                    // On success the stage has already been moved to root, so nothing is deleted.
                    if (Directory.Exists(stage)) RemoveStage(stage, parent);
                }
                catch (Exception cleanup)
                when (cleanup is IOException or UnauthorizedAccessException)
                {
                    // This replaces the original exception. The message keeps an
                    // InvalidDataException's own text and names the folder left behind.
                    throw new InvalidDataException(
                        (failure is InvalidDataException ? failure.Message
                        : "The AI installation did not finish.")
                        + " Its incomplete files could not be removed from " + stage
                        + ". Close any program using that folder before removing it.",
                        failure is null ? cleanup : new AggregateException(failure, cleanup));
                }
            }
        }
        finally
        {
            lease?.Dispose();
        }
    }

    private static FileStream? AcquireLease(string parent)
    {
        try
        {
            // FileShare.None makes a concurrent installer's open fail. Only the two error codes
            // matched below are reported as a running install, and other IO errors propagate.
            return new(Path.Combine(parent, "install.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException exception)
        when ((exception.HResult & 0xffff) is 32 or 33)
        {
            throw new InvalidDataException(
                "Another local AI installation is running. Wait for it to finish and retry.", exception);
        }
    }

    /// <summary>
    /// If the second move fails, the old folder is moved back. This is skipped when something has
    /// appeared at root in the meantime, and then the previous files stay at .previous.
    /// </summary>
    internal static string? Promote(string stage, string root)
    {
        var previous = root + ".previous";
        var moved = false;
        try
        {
            if (Directory.Exists(root))
            {
                Directory.Move(root, previous);
                moved = true;
            }
            Directory.Move(stage, root);
            return moved ? previous : null;
        }
        catch (Exception exception)
        when (exception is IOException or UnauthorizedAccessException)
        {
            if (moved)
            {
                try
                {
                    if (Directory.Exists(root) || System.IO.File.Exists(root))
                        throw new IOException("The destination changed during installation.");
                    Directory.Move(previous, root);
                }
                catch (Exception restore)
                when (restore is IOException or UnauthorizedAccessException)
                {
                    throw new InvalidDataException(
                        "The AI installation could not be completed or restored. Your previous AI files are preserved at "
                        + previous + ".", new AggregateException(exception, restore));
                }
            }
            // Reached when nothing had been moved or the restore succeeded.
            throw new InvalidDataException(
                "The AI installation could not be completed. The previous installation is unchanged.", exception);
        }
    }

    private static async Task Copy(string source, string destination, long expected, CancellationToken token,
        bool exact = true)
    {
        if (!File.Exists(source))
            throw new InvalidDataException(
                "The selected folder is incomplete. Choose model.gguf beside vision.gguf and the runtime folder from a complete AllaVia AI installation.");
        using var input = File.OpenRead(source);
        // A zero-length file is always rejected, even when exact is false.
        if (input.Length <= 0 || (exact ? input.Length != expected : input.Length > expected))
            throw new InvalidDataException("The selected folder does not contain the expected AI files.");
        // CreateNew never overwrites, so a name that already exists in the stage fails the copy.
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        var length = input.Length;
        var buffer = new byte[128 * 1024];
        long copied = 0;
        while (true)
        {
            var read = await input.ReadAsync(buffer, token);
            if (read <= 0) break;
            copied += read;
            // The length is fixed when the file is opened. Reading more or fewer bytes than that
            // means the source changed during the copy.
            if (copied > length)
                throw new InvalidDataException("An AI file changed while copying.");
            await output.WriteAsync(buffer.AsMemory(0, read), token);
        }
        if (copied != length)
            throw new InvalidDataException("An AI file changed while copying.");
    }

    /// <summary>
    /// Each entry name is removed from the expected set as it is seen, so duplicate or unknown
    /// names fail. Names must be bare file names, and the declared expanded size is capped at 200
    /// MB in total.
    /// </summary>
    internal static void ExtractRuntime(string archive, string destination)
    {
        using var bundle = ZipFile.OpenRead(archive);
        var expected = LocalAiPack.RuntimeHashes().Keys
            .Append("LICENSE-LLVM-OpenMP").ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (bundle.Entries.Count != expected.Count)
            throw new InvalidDataException("The AI program archive has unexpected files.");
        long expanded = 0;
        foreach (var entry in bundle.Entries)
        {
            expanded += entry.Length;
            if (!expected.Remove(entry.FullName)
                || entry.FullName != Path.GetFileName(entry.FullName)
                || entry.FullName.Contains('\\')
                || expanded > 200L * 1024 * 1024)
                throw new InvalidDataException("The AI program archive has unexpected files.");
            entry.ExtractToFile(Path.Combine(destination, entry.FullName), false);
        }
    }

    /// <summary>
    /// Only HTTPS on port 443 without user info is allowed, to the listed hosts or subdomains of
    /// hf.co and huggingface.co. Every redirect hop is checked.
    /// </summary>
    internal static bool DownloadHost(Uri uri)
    {
        var trusted = uri.Scheme == Uri.UriSchemeHttps && uri.Port == 443
            && uri.UserInfo.Length == 0 && (uri.Host is "github.com"
                or "release-assets.githubusercontent.com" or "huggingface.co"
                || uri.Host.EndsWith(".hf.co", StringComparison.OrdinalIgnoreCase)
                || uri.Host.EndsWith(".huggingface.co", StringComparison.OrdinalIgnoreCase));
        return trusted;
    }

    private static async Task Download(
        HttpClient client, Uri uri, string path, long expected, string hash, string label,
        Action<string> progress, CancellationToken token)
    {
        // Each file gets 35 minutes in total, and each read may stall for at most 90 seconds.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMinutes(35));
        HttpResponseMessage? response = null;
        try
        {
            var redirects = 0;
            // This allows at most nine requests, the first plus eight redirects. Running out
            // leaves response null, which is reported below.
            while (redirects++ <= 8)
            {
                if (!DownloadHost(uri))
                    throw new InvalidDataException(
                        "The download was redirected outside the expected AI publishers.");
                response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                if ((int)response.StatusCode is < 300 or >= 400)
                    break;
                var redirect = response.Headers.Location;
                if (redirect is null)
                    break;
                // A relative Location is resolved against the current URI, and its host is checked
                // at the top of the next pass.
                uri = new Uri(uri, redirect);
                response.Dispose();
                response = null;
            }
            if (response is null || !response.IsSuccessStatusCode)
                throw new InvalidDataException(
                    "The AI download could not be started. Retry later or copy an offline pack from another PC.");
            // A missing Content-Length falls through to the running total check.
            if (response.Content.Headers.ContentLength is { } length && length != expected)
                throw new InvalidDataException("The AI download has an unexpected size.");
            using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[128 * 1024];
            long total = 0;
            var lastPercent = -1;
            while (true)
            {
                using var stalled = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                stalled.CancelAfter(TimeSpan.FromSeconds(90));
                var read = await input.ReadAsync(buffer, stalled.Token);
                if (read == 0) break;
                total += read;
                if (total > expected)
                    throw new InvalidDataException("The AI download exceeded its expected size.");
                digest.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token);
                // For example, 1,000,000 of 19,537,886 bytes gives 5%. Progress is reported only
                // when the whole percent changes.
                var percent = (int)(100L * total / expected);
                if (percent != lastPercent)
                {
                    lastPercent = percent;
                    progress($"{label}: {percent}% downloaded");
                }
            }
            // Convert.ToHexString yields uppercase, which matches the stored hashes under this
            // case-sensitive comparison.
            if (total != expected || Convert.ToHexString(digest.GetHashAndReset()) != hash)
                throw new InvalidDataException(
                    "An AI download failed its integrity check. The previous installation is unchanged.");
        }
        finally
        {
            response?.Dispose();
        }
    }

    private static void RemoveStage(string stage, string parent)
    {
        // Nothing is deleted unless it sits directly in the parent and carries the staging prefix.
        if (Path.GetDirectoryName(Path.GetFullPath(stage)) is not { } actualParent
            || actualParent != parent
            || !Path.GetFileName(stage).StartsWith(".install-", StringComparison.Ordinal))
            throw new IOException("Invalid AI staging location.");
        // The reparse check runs before any listing, so the recursion never descends through a
        // link.
        static void Remove(string path)
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                // Remove only the junction link, never the linked folder.
                Directory.Delete(path);
                return;
            }
            foreach (var file in Directory.GetFiles(path)) File.Delete(file);
            foreach (var folder in Directory.GetDirectories(path)) Remove(folder);
            Directory.Delete(path);
        }
        Remove(stage);
    }
}
