/*
 * Serves the desktop app's database, export/recovery and draft-transfer requests, each dispatched
 * on a required "action" string in a JSON parameter object. Database actions choose, create or
 * open a .gkdb store, or restore a backup or export bundle into a new file. Data-recovery actions
 * export the open store and recover a bundle into a different database. Draft actions pack the
 * signed-in user's text drafts and attachment files into a new folder, then review and restore
 * that pack. The draft and data-recovery paths call AuthorizeRequest before reading the open
 * store, and the draft paths call it again before publishing or restoring.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using Microsoft.Data.Sqlite;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    internal Action<string, string, string>? StartReminderOverride { get; set; }

    /// <summary>
    /// Each branch returns an anonymous object for serialization or throws SidecarRequestException
    /// with a code and a user-facing message; any action not matched by an earlier branch must be
    /// "create" or "open".
    /// </summary>
    internal object DatabaseAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        if (action is "sampleContext" or "openSample" or "leaveSample" or "resetSample")
        {
            return SampleAction(parameters, action);
        }
        if (action == "context")
        {
            // The suggested path is only a default under the user's LocalApplicationData folder;
            // the time zone list supplies the ids that "create" later takes as timeZoneId.
            return new
            {
                currentPath = storePath,
                generation = databaseGeneration,
                suggestedPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AllaVia", "Databases", "Shop.gkdb"),
                localTimeZone = TimeZoneInfo.Local.Id,
                timeZones = TimeZoneInfo.GetSystemTimeZones().Select(z => new { id = z.Id, label = z.DisplayName }).ToArray()
            };
        }
        if (action == "chooseOpen")
        {
            return new { path = NativeFileDialogs.ChooseDatabase() };
        }
        if (action == "chooseNew")
        {
            return new { path = NativeFileDialogs.ChooseNewDatabase() };
        }
        if (action == "chooseBackup") return new { path = NativeFileDialogs.ChooseBackup(null) };
        if (action == "chooseManifest") return new { path = NativeFileDialogs.ChooseExportManifest() };
        if (action == "chooseRecoveryTarget") return new { path = NativeFileDialogs.ChooseNewRecoveryTarget(null) };
        if (action is "chooseImportSource" or "chooseImportProfile"
            or "compareImportCopies" or "inspectImportSchema"
            or "chooseImportRoot" or "chooseImportFile"
            or "importContext" or "reviewImport" or "createImport"
            or "importComparisonPage" or "loadImportProfile"
            or "saveImportProfile" or "chooseNewImportProfile")
        {
            return DatabaseImportAction(parameters, action);
        }
        if (action == "reviewBackup")
        {
            return BackupRestorer.PreviewNewRestore(AbsoluteRecoveryPath(parameters, "sourcePath"));
        }
        // Both recovery kinds need "acknowledged" to be the JSON literal true; a string "true" or
        // the number 1 is rejected.
        if (action == "restoreBackup" || action == "recoverExport")
        {
            if (!parameters.TryGetProperty("acknowledged", out var acknowledged)
                || acknowledged.ValueKind != JsonValueKind.True)
            {
                throw new SidecarRequestException("RecoveryAcknowledgementRequired",
                    "Confirm recovery to a new database. Existing sign-ins and recovery keys are preserved, not reset.");
            }
            // Both paths pass through AbsoluteRecoveryPath, so they are fully qualified and
            // normalised before the extension check.
            var source = AbsoluteRecoveryPath(parameters, "sourcePath");
            var target = AbsoluteRecoveryPath(parameters, "path");
            if (!string.Equals(Path.GetExtension(target), ".gkdb", StringComparison.OrdinalIgnoreCase))
            {
                throw new SidecarRequestException("DatabasePathRequired", "Choose a new local filename ending in .gkdb.");
            }
            if (action == "restoreBackup")
            {
                // The caller's expected SHA-256 goes to the restorer together with the source, so
                // the restore is tied to the backup the user reviewed with reviewBackup.
                var result = BackupRestorer.RestoreNew(
                    source, target, Program.CurrentActor(), RequiredString(parameters, "expectedSha256"));
                return new
                {
                    path = result.RestoredPath,
                    sourceSchemaVersion = result.Preview.SchemaVersion,
                    sha256 = result.Preview.Sha256,
                    kind = "backup"
                };
            }

            // An export bundle is named by its manifest.json; the manifest's folder is taken as
            // the bundle root.
            if (!string.Equals(Path.GetFileName(source), "manifest.json", StringComparison.OrdinalIgnoreCase))
            {
                throw new SidecarRequestException("ExportManifestRequired",
                    "Choose manifest.json inside the complete export folder.");
            }
            var recovery = StoreWriter.RestoreExportBundle(Path.GetDirectoryName(source)!, target, Program.CurrentActor());
            return new
            {
                path = recovery.DatabasePath,
                recovery.SourceSchemaVersion,
                recovery.SchemaVersion,
                recovery.FileChecksumsVerified,
                sha256 = recovery.ManifestSha256,
                kind = "export"
            };
        }
        if (action is not ("create" or "open"))
        {
            throw new SidecarRequestException("UnknownAction", "That database action is not supported.");
        }

        var path = RequiredString(parameters, "path");
        // Unlike the recovery paths, this path is checked but not normalised with GetFullPath; a
        // relative path or any other extension is refused.
        if (!Path.IsPathFullyQualified(path) || !string.Equals(Path.GetExtension(path), ".gkdb", StringComparison.OrdinalIgnoreCase))
        {
            throw new SidecarRequestException("DatabasePathRequired", "Choose a full local .gkdb path. GAGEtrak files must go through import, not Open.");
        }
        if (action == "create")
        {
            // Called before CreateShop, so it runs before any file is made.
            LicensedCompany();
            // CreateShop's returned path replaces the requested one, and that returned path is
            // what gets opened.
            path = StoreWriter.CreateShop(path, RequiredString(parameters, "displayName"), RequiredString(parameters, "timeZoneId"), Program.CurrentActor());
        }
        // OpenStore takes request-shaped JSON, so the path is wrapped as { path }. The response
        // reports storePath as set by OpenStore, not the raw input.
        OpenStore(JsonSerializer.SerializeToElement(new { path }));
        return new { path = storePath, created = action == "create" };
    }

    internal object DataRecoveryAction(JsonElement parameters)
    {
        // Authorization and an open store are both required before any branch, so even "context"
        // fails when no database is open.
        AuthorizeRequest("dataRecoveryAction", parameters);
        var action = RequiredString(parameters, "action");
        var source = RequireOpenStorePath();
        if (action == "context")
        {
            return new
            {
                databasePath = source,
                suggestedExportPath = SuggestedExportPath(Path.GetDirectoryName(source))
            };
        }
        if (action == "chooseExportLocation")
        {
            var parent = NativeFolderDialog.ChooseExportParent();
            // A cancelled folder dialog yields a null parent and so a null path; otherwise a fresh
            // uniquely named folder under the chosen parent is suggested.
            return new { path = parent is null ? null : SuggestedExportPath(parent) };
        }
        if (action == "chooseManifest")
        {
            return new { path = NativeFileDialogs.ChooseExportManifest() };
        }
        if (action == "chooseTarget")
        {
            return new
            {
                path = NativeFileDialogs.ChooseNewRecoveryTarget(Path.GetDirectoryName(source))
            };
        }
        if (action is not ("export" or "recover"))
        {
            throw new SidecarRequestException("UnknownAction", "That export or recovery action is not supported.");
        }
        if (!parameters.TryGetProperty("acknowledged", out var acknowledged)
            || acknowledged.ValueKind != JsonValueKind.True)
        {
            throw new SidecarRequestException("RecoveryConfirmationRequired",
                "Read and confirm the privacy and recovery notice before continuing.");
        }

        if (action == "export")
        {
            var directory = AbsoluteRecoveryPath(parameters, "directoryPath");
            // The .partial suffix is refused so a user-chosen export folder cannot take the form
            // used for temporary working folders.
            if (directory.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
            {
                throw new SidecarRequestException("ExportPathRequired",
                    "Choose an export folder name that does not end in .partial; that suffix is reserved for unfinished work.");
            }
            // The writer is opened on the current store only for the export and disposed when the
            // branch returns.
            using var writer = StoreWriter.Open(source, Recorder());
            writer.ExportBundle(directory, Recorder());
            return new { directoryPath = directory, manifestPath = Path.Combine(directory, "manifest.json"), savedRecordsOnly = true };
        }

        var manifestPath = AbsoluteRecoveryPath(parameters, "manifestPath");
        if (!string.Equals(Path.GetFileName(manifestPath),
                "manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            throw new SidecarRequestException("ExportManifestRequired",
                "Choose manifest.json inside a complete AllaVia export folder, not a CSV file or a database backup.");
        }
        var target = AbsoluteRecoveryPath(parameters, "targetPath");
        if (!string.Equals(Path.GetExtension(target), ".gkdb", StringComparison.OrdinalIgnoreCase))
        {
            throw new SidecarRequestException("RecoveryTargetRequired", "Choose a new local database filename ending in .gkdb.");
        }
        // Source and target are compared case-insensitively, so a target differing from the open
        // database only by letter case is still refused.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
        {
            throw new SidecarRequestException("RecoveryTargetInUse", "Recover into a new database. The currently open database cannot be replaced.");
        }
        // Unlike the recoverExport branch of DatabaseAction, the restore result is returned as is,
        // not projected.
        return StoreWriter.RestoreExportBundle(Path.GetDirectoryName(manifestPath)!, target, Program.CurrentActor());
    }

    /// <summary>
    /// The fully-qualified test refuses forms such as "C:data" or "\data"; GetFullPath then
    /// collapses dot segments and the trailing separator is trimmed, e.g. "D:\Exports\..\Out\"
    /// becomes "D:\Out".
    /// </summary>
    private static string AbsoluteRecoveryPath(JsonElement parameters, string name)
    {
        var value = RequiredString(parameters, name);
        if (!Path.IsPathFullyQualified(value))
        {
            throw new SidecarRequestException("RecoveryPathRequired",
                "Enter a complete path, including the drive or network location.");
        }
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }

    /// <summary>
    /// The name combines local time as yyyyMMdd-HHmmss with the first 8 hex digits of a new GUID,
    /// so two suggestions made in the same second still differ.
    /// </summary>
    private static string SuggestedExportPath(string? parent)
    {
        return Path.Combine(parent!,
            $"AllaVia-export-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}");
    }

    /// <summary>
    /// Builds the identity a draft pack is bound to: shop id, account id (or "unsigned"), a storage
    /// namespace, display names, a suggested pack folder beside the database, and a flag.
    /// </summary>
    private DraftTransferContext OwnDraftContext()
    {
        // Uri.EscapeDataString escapes ! ' ( ) *; the replacements put those five back, giving the
        // same output as JavaScript's encodeURIComponent.
        static string Escape(string value) => Uri.EscapeDataString(value)
            .Replace("%21", "!").Replace("%27", "'").Replace("%28", "(")
            .Replace("%29", ")").Replace("%2A", "*");
        var shop = ReadOpenShop();
        var account = CurrentAccount();
        var source = RequireOpenStorePath();
        // Only ASCII A to Z are lowered, by adding 32, so the result does not depend on culture;
        // "C:\Shop\A.gkdb" becomes "c:\shop\a.gkdb".
        var datasource = new string(source.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c).ToArray());
        // The namespace is "allavia." + escaped lower-case path + "." and, when signed in, the
        // escaped account id + "."; so the same file reached by a different path gives a different
        // namespace.
        var ns = "allavia." + Escape(datasource) + "." + (account is null ? "" : Escape(account.EntityId) + ".");
        var mode = StoreReader.ReadAccessState(source, false).Mode;
        return new DraftTransferContext(shop.EntityId, account?.EntityId ?? "unsigned", ns,
            shop.DisplayName, account?.DisplayName ?? "No individual sign-in",
            Path.Combine(Path.GetDirectoryName(source)!,
                "AllaVia-drafts-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]),
            mode == "open" || account?.Role == "Manager");
    }

    /// <summary>
    /// Only JsonException is turned into a draft-format error; it covers unreadable manifests,
    /// deserialized entries and draft values parsed in DemandPortableDrafts. Other exceptions pass
    /// through unchanged.
    /// </summary>
    internal object DraftTransferAction(JsonElement parameters)
    {
        try { return DraftTransferActionCore(parameters); }
        catch (JsonException)
        {
            throw DraftTransferFormat.Invalid(
                "A draft or pack is unreadable. Keep the original work for recovery; nothing was saved as a record.");
        }
    }

    private object DraftTransferActionCore(JsonElement parameters)
    {
        AuthorizeRequest("draftTransferAction", parameters);
        var action = RequiredString(parameters, "action");
        // The context is recomputed on every request, so it reflects the store and account open
        // now.
        var context = OwnDraftContext();
        if (action == "context") return context;
        if (action == "chooseDestination")
        {
            var parent = NativeFolderDialog.ChooseExportParent();
            return new { path = parent is null ? null : Path.Combine(parent, Path.GetFileName(context.SuggestedPath)) };
        }
        if (action == "chooseManifest") return new { path = NativeFileDialogs.ChooseDraftManifest() };
        // The context and dialog actions above run without this check; export, review and restore
        // all require it.
        RequirePhoneClosed();
        if (action == "export") return ExportOwnDrafts(parameters, context);
        if (action is not ("review" or "restore"))
        {
            throw DraftTransferFormat.Invalid("Choose a draft transfer action.");
        }
        var manifestPath = AbsoluteRecoveryPath(parameters, "manifestPath");
        var manifest = DraftTransferFormat.Read(manifestPath, out var fingerprint);
        DemandDraftIdentity(manifest, context);
        var packRoot = Path.GetDirectoryName(manifestPath!)!;
        // The attachment check runs for both review and restore, so a pack that no longer fits the
        // file scope fails before anything is restored.
        var newFiles = FileDrafts.CheckTransfer(FileScope, manifest.Files, packRoot);
        if (action == "review")
        {
            return new
            {
                fingerprint,
                manifest.CreatedUtc,
                manifest.Entries,
                fileCount = manifest.Files.Count,
                newFiles,
                context.Namespace,
                context.ShopName,
                context.UserName
            };
        }
        DemandDraftConfirmation(parameters);
        // The client echoes the fingerprint and namespace shown at review; a pack edited after
        // review or a different open database or user makes these differ.
        if (RequiredString(parameters, "fingerprint") != fingerprint
            || RequiredString(parameters, "namespace") != context.Namespace)
        {
            throw DraftTransferFormat.Invalid("The reviewed pack or open database changed. Review the pack again.");
        }
        // Authorization and the context are taken again just before restoring, so a sign-in change
        // during review stops the restore.
        AuthorizeRequest("draftTransferAction", parameters);
        var latest = OwnDraftContext();
        if (latest.Namespace != context.Namespace || latest.AccountId != context.AccountId)
        {
            throw DraftTransferFormat.Invalid("Access changed during review. Reopen My unsaved work before recovering.");
        }
        // Only attachment files are written here; the text entries are returned for the caller to
        // put back.
        var restored = FileDrafts.RestoreTransfer(FileScope, manifest.Files, packRoot);
        return new { entries = manifest.Entries, context.Namespace, restoredFiles = restored };
    }

    private object ExportOwnDrafts(JsonElement parameters, DraftTransferContext context)
    {
        DemandDraftConfirmation(parameters);
        if (RequiredString(parameters, "namespace") != context.Namespace)
        {
            throw DraftTransferFormat.Invalid("The open database or signed-in user changed. Reopen My unsaved work.");
        }
        // A JSON null array deserializes to null and is refused next; items with null Key or Value
        // are refused after that.
        var supplied = JsonSerializer.Deserialize<DraftTextInput[]>(parameters.GetProperty("entries"), Protocol.JsonOptions);
        if (supplied is null)
        {
            throw DraftTransferFormat.Invalid("No draft entries were supplied.");
        }
        if (supplied.Any(value => value.Key is null || value.Value is null))
        {
            throw DraftTransferFormat.Invalid("A draft entry is unreadable.");
        }
        // Each entry's hash is computed here from its value, not taken from the caller.
        var entries = supplied.Select(value => new DraftTextEntry(value.Key, value.Value,
            DraftTransferFormat.Hash(value.Value))).ToArray();
        DraftTransferFormat.ValidateEntries(entries);
        DemandPortableDrafts(entries);
        // The store's commit stamp becomes the pack's source commit id; restore later requires the
        // open database to contain that commit.
        var stamp = StoreReader.ReadCommitStamp(RequireOpenStorePath())
            ?? throw DraftTransferFormat.Invalid("The source database has no saved recovery anchor.");
        var requestedDestination = AbsoluteRecoveryPath(parameters, "directoryPath");
        // The destination must not exist as a file or folder, so an existing path is never
        // overwritten.
        if (Directory.Exists(requestedDestination) || File.Exists(requestedDestination)
            || requestedDestination.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
        {
            throw DraftTransferFormat.Invalid(
                "Choose a new folder for the draft pack. Existing files and folders are never replaced.");
        }
        var parent = Path.GetDirectoryName(requestedDestination);
        if (parent is null || !Directory.Exists(parent))
        {
            throw DraftTransferFormat.Invalid("Choose an existing parent folder for the new draft pack.");
        }
        // The working folder sits in the same parent as the destination, so the final
        // Directory.Move is a rename on one volume; the .partial suffix marks it unfinished.
        var temporary = Path.Combine(parent, ".allavia-drafts-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            Directory.CreateDirectory(temporary);
            var copiedFiles = FileDrafts.CopyForTransfer(FileScope, temporary);
            var manifest = new DraftTransferManifest(1, context.ShopId, context.AccountId, stamp.CommandId,
                DateTimeOffset.UtcNow, entries,
                copiedFiles.Select(file => file with { Scope = "" }).ToArray());
            var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Protocol.JsonOptions);
            // The limit is 16 × 1024 × 1024 = 16,777,216 bytes of serialized manifest, checked
            // before anything is written to drafts.json.
            if (bytes.Length > 16 * 1024 * 1024)
            {
                throw DraftTransferFormat.Invalid(
                    "This draft pack exceeds the supported text size. Save some work before copying it.");
            }
            DraftTransferFormat.WriteNew(Path.Combine(temporary, "drafts.json"), bytes);
            // Authorization and identity are checked again after copying, so a sign-in or database
            // change during the copy stops publication.
            AuthorizeRequest("draftTransferAction", parameters);
            var latest = OwnDraftContext();
            if (latest.ShopId != context.ShopId || latest.AccountId != context.AccountId
                || latest.Namespace != context.Namespace)
            {
                throw DraftTransferFormat.Invalid("Access changed while copying drafts. No pack was published.");
            }
            // Only after this move does the pack appear under the requested name; any earlier
            // failure leaves only the temporary folder.
            Directory.Move(temporary, requestedDestination);
            return new { directoryPath = requestedDestination, entries = entries.Length, files = copiedFiles.Count };
        }
        catch (Exception)
        {
            // The temporary folder is removed on any failure; if removal fails with an I/O or
            // access error, that error replaces the original and reports the leftover folder's
            // path.
            try { if (Directory.Exists(temporary)) Directory.Delete(temporary, recursive: true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                throw new SidecarRequestException("DraftTransfer.Cleanup",
                    "Copy failed. An unfinished private folder could not be removed: " + temporary +
                    ". Keep that folder private for recovery.");
            }
            // A bare throw rethrows the original exception with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Binds a pack to this shop, user and history: ids must match, the open database must contain
    /// the pack's source commit, and entries must pass the same checks as at export.
    /// </summary>
    private void DemandDraftIdentity(DraftTransferManifest manifest, DraftTransferContext context)
    {
        if (manifest.ShopId != context.ShopId || manifest.AccountId != context.AccountId)
        {
            throw DraftTransferFormat.Invalid(
                "Open the same shop database and sign in as the same AllaVia user who made this draft pack. No drafts were changed.");
        }
        if (!StoreReader.ContainsCommit(RequireOpenStorePath(), manifest.SourceCommitId))
        {
            throw DraftTransferFormat.Invalid(
                "This database predates the draft pack or belongs to a different recovery branch. " +
                "Restore a backup/export made after the pack; no drafts were changed.");
        }
        DraftTransferFormat.ValidateEntries(manifest.Entries);
        DemandPortableDrafts(manifest.Entries);
    }

    /// <summary>
    /// Refuses any entry whose earlier Save may still be in flight. Each value must parse as JSON;
    /// a parse failure becomes a format error through DraftTransferAction.
    /// </summary>
    private void DemandPortableDrafts(IReadOnlyList<DraftTextEntry> entries)
    {
        foreach (var entry in entries)
        {
            using var json = JsonDocument.Parse(entry.Value);
            var root = json.RootElement;
            // Key suffixes are compared case-sensitively. An "attempt" property blocks the entry
            // unless it is false or null, so "attempt": 0 still blocks.
            var ordinary = entry.Key.EndsWith(".numbered-save", StringComparison.Ordinal)
                || entry.Key.EndsWith(".pending", StringComparison.Ordinal)
                || entry.Key.EndsWith(".date-correction", StringComparison.Ordinal)
                || entry.Key.EndsWith(".result-correction", StringComparison.Ordinal)
                || entry.Key.EndsWith(".check-release", StringComparison.Ordinal)
                || (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("attempt", out var legacyAttempt)
                    && legacyAttempt.ValueKind is not (JsonValueKind.False or JsonValueKind.Null));
            var settingsDraft = entry.Key is "shop-settings.draft" or "shop-calendar.draft";
            if (settingsDraft)
            {
                // A company or calendar draft must carry a GUID requestId; without one it cannot
                // be matched to a saved settings change.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("requestId", out var requestId)
                    || !requestId.TryGetGuid(out var id))
                {
                    throw DraftTransferFormat.Invalid(
                        "The company/calendar draft is unreadable. Keep it on this PC for recovery.");
                }
                // The store lookup's result is OR-ed in, with the flag set for the calendar draft,
                // so either this or an earlier test can block the entry.
                ordinary |= StoreReader.ContainsSettingsSave(RequireOpenStorePath(), id, entry.Key == "shop-calendar.draft");
            }
            if (ordinary)
            {
                throw DraftTransferFormat.Invalid("Check the earlier Save on this PC before copying or recovering: " +
                    entry.Key + ". Reopen that record or Settings page and retry/check its original Save. " +
                    "Its local draft has not been cleared or resubmitted.");
            }
        }
    }

    /// <summary>
    /// Requires the JSON literal true in "acknowledged", as the recovery actions do.
    /// </summary>
    private static void DemandDraftConfirmation(JsonElement parameters)
    {
        if (!parameters.TryGetProperty("acknowledged", out var acknowledged)
            || acknowledged.ValueKind != JsonValueKind.True)
        {
            throw DraftTransferFormat.Invalid("Review and confirm the private draft-transfer notice first.");
        }
    }
}
