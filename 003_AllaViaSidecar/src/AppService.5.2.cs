using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Store;
using static AllaVia.Sidecar.Protocol;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Import failures are translated into request error codes here. Other exception types, such as
    /// InvalidDataException from the mapping size ceiling, pass through unchanged.
    /// </summary>
    private object DatabaseImportAction(JsonElement parameters, string action)
    {
        try
        {
        if (action is "inspectImportSchema" or "loadImportProfile" or "saveImportProfile" or "chooseNewImportProfile")
            return ImportMappingAction(parameters, action);
        if (action is "compareImportCopies" or "importComparisonPage")
            return CompareImportCopies(parameters, action);
        if (action == "chooseImportSource") return new { path = NativeFileDialogs.ChooseImportSource() };
        if (action == "chooseImportProfile") return new { path = NativeFileDialogs.ChooseImportProfile() };
        if (action == "chooseImportRoot") return new { path = NativeFolderDialog.ChooseImportRoot() };
        if (action == "chooseImportFile")
        {
            string root = AbsoluteRecoveryPath(parameters, "attachmentRoot");
            string? file = NativeFileDialogs.ChooseImportAttachment();
            if (file is null) return new { relativePath = (string?)null };
            // The relative path is measured from the normalized root. GetRelativePath returns the
            // full file path unchanged when the file is on a different drive from the root.
            string relative = Path.GetRelativePath(root, file);
            AllaVia.Importing.ImportFiles.Resolve(root, relative);
            return new { relativePath = (string?)relative };
        }
        if (action == "importContext") return new { review = ReadPendingImport() };
        if (action == "reviewImport")
        {
            // Review neither creates nor accepts the future database. This exists on a
            // separate request so the phone can show every blocked path on one page
            // instead of making the operator discover them one validation error at a
            // time; creation still repeats the same destination checks immediately
            // before publishing the physical file.
            string source = AbsoluteRecoveryPath(parameters, "sourcePath");
            string profile = AbsoluteRecoveryPath(parameters, "profilePath");
            string reviewedTarget = AllaVia.Importing.TrialImporter.ValidateDestination(
                source, AbsoluteRecoveryPath(parameters, "path"));
            // SQLite keeps companion files with these suffixes beside a database, so any existing
            // one, even without the main file, means the destination name is not unused.
            if (File.Exists(reviewedTarget) || Directory.Exists(reviewedTarget)
                || new[] { "-wal", "-shm", "-journal" }.Any(suffix =>
                    File.Exists(reviewedTarget + suffix) || Directory.Exists(reviewedTarget + suffix)))
                throw new IOException("Choose an unused destination. To retry the last reviewed " +
                    "import, use Resume last review.");
            // The profile is read once, and these same bytes are hashed and parsed. The stored
            // hash therefore describes exactly the mapping that was shown.
            byte[] reviewedProfileBytes = ReadImportProfileBytes(profile);
            var decisions = parameters.TryGetProperty("decisions", out JsonElement d)
                ? JsonSerializer.Deserialize<AllaVia.Importing.ImportCodeDecision[]>(
                    d.GetRawText(), JsonOptions) ?? []
                : [];
            var reviewedProfile = AllaVia.Importing.ImportCodeReview.Apply(
                ReadImportProfile(reviewedProfileBytes), decisions);
            string? fileRoot = parameters.TryGetProperty("attachmentRoot", out JsonElement fr)
                    ? fr.GetString() : null;
            var fileSelections = parameters.TryGetProperty("fileSelections", out JsonElement fs)
                ? JsonSerializer.Deserialize<AllaVia.Importing.ImportFileSelection[]>(
                    fs.GetRawText(), JsonOptions) ?? []
                : Array.Empty<AllaVia.Importing.ImportFileSelection>();
            // The timestamp is taken once and saved in the review because it feeds the plan's
            // snapshot, and the create step must rebuild that snapshot from this exact value.
            DateTimeOffset reviewedAt = DateTimeOffset.UtcNow;
            var reviewedPlan = AllaVia.Importing.TrialImporter.Preview(
                source, reviewedProfile, reviewedAt, fileRoot, fileSelections);
            // A persisted code must still exist. The final importer still applies
            // every decision against the current source.
            if (decisions.Any(choice => !reviewedPlan.CodeValues.Any(value =>
                value.Map == choice.Map && value.Code == choice.Code)))
                throw new ArgumentException("A chosen source code is no longer present. " +
                    "Review the source again.");
            var review = new DatabaseImportReview(Guid.NewGuid().ToString("D"), source, profile, reviewedTarget,
                reviewedAt, Convert.ToHexString(SHA256.HashData(reviewedProfileBytes)),
                AllaVia.Importing.TrialImporter.SnapshotDigest(reviewedPlan.Snapshot),
                reviewedPlan.SourceProof, reviewedProfile.DisplayName,
                reviewedPlan.SourceCounts, reviewedPlan.MappedCounts,
                reviewedPlan.Issues
                    .GroupBy(i => (i.Code, i.Area, i.Message))
                    .Select(g => new ImportNotice(g.Key.Code, g.Key.Area, g.Key.Message, g.Count()))
                    .ToArray(),
                reviewedPlan.Issues.Count(i => i.RequiresReview))
            { Decisions = decisions, CodeValues = reviewedPlan.CodeValues,
              Coverage = reviewedPlan.Coverage,
              AttachmentRoot = fileRoot, FileSelections = fileSelections,
              FileProofs = reviewedPlan.FileProofs,
              FileReferences = reviewedPlan.FileReferences };
            Directory.CreateDirectory(backupStateDirectory);
            // The temporary name carries the review id, and CreateNew fails rather than overwrite
            // a file with that name. Flush(true) puts the content on disk before the rename
            // replaces the previous review.
            string review_path = ImportReviewPath + "." + review.ReviewId + ".tmp";
            try
            {
                using (FileStream text = new(review_path, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
                {
                    JsonSerializer.Serialize(text, review, JsonOptions);
                    text.Flush(true);
                }
                // Overwrite is on, so only one pending review exists at any time.
                File.Move(review_path, ImportReviewPath, true);
            }
            finally
            {
                // The durable review is ImportReviewPath; never leave a freshly
                // computed identical import body behind as a second complete copy.
                try { if (File.Exists(review_path)) File.Delete(review_path); }
                catch (IOException) { Console.Error.WriteLine(
                    "Pending import review temporary-file cleanup deferred."); }
                catch (UnauthorizedAccessException) { Console.Error.WriteLine(
                    "Pending import review temporary-file cleanup deferred."); }
            }
            // These fields let the create step skip a second Preview for this review id in the
            // same process.
            retainedImportPlan = reviewedPlan;
            retainedImportId = review.ReviewId;
            return review;
        }
        // Every listed import action not matched above, including createImport, arrives here as a
        // create attempt. Acknowledgement must be the JSON literal true; the string "true" or the
        // number 1 is rejected.
        if (!parameters.TryGetProperty("acknowledged", out JsonElement acknowledged) ||
            acknowledged.ValueKind is not JsonValueKind.True)
            throw new SidecarRequestException("Import.ReviewRequired",
                "Review the mapped counts and unresolved source facts before creating the separate database.");
        LicensedCompany();
        DatabaseImportReview? pending = ReadPendingImport();
        // A newer reviewImport replaces the single pending review file, so only the most recent
        // reviewId can create a database; older review pages are refused.
        if (pending is null || pending.ReviewId != RequiredString(parameters, "reviewId"))
            throw new SidecarRequestException("Import.ReviewRequired",
                "This review is no longer current. Review the source and mapping again.");
        // The source may be replaced without changing any accepted mapping. Require
        // both file contents to match what was actually shown before writing.
        byte[] serializedProfile = ReadImportProfileBytes(pending.ProfilePath);
        if (Convert.ToHexString(SHA256.HashData(serializedProfile)) != pending.ProfileFileSha256)
            throw new SidecarRequestException("Import.ReviewChanged", "The mapping file changed after review. Review it again.");
        AllaVia.ForeignDb.ForeignDatabaseReader.VerifySourceUnchanged(
            pending.SourcePath, pending.SourceProof);
        AllaVia.Importing.ImportFiles.Verify(
            pending.AttachmentRoot, pending.FileSelections, pending.FileProofs);
        var codeReviewed = AllaVia.Importing.ImportCodeReview.Apply(
            ReadImportProfile(serializedProfile), pending.Decisions);
        // The in-memory plan is reused only when it belongs to the pending review. Otherwise, for
        // example after a restart, the plan is recomputed from the files that were just verified.
        var current = retainedImportId == pending.ReviewId && retainedImportPlan is not null
            ? retainedImportPlan
            : AllaVia.Importing.TrialImporter.Preview(
                pending.SourcePath, codeReviewed, pending.ReviewedAt,
                pending.AttachmentRoot, pending.FileSelections);
        // This check also runs against a reused in-memory plan, so a review file that no longer
        // describes that plan stops creation.
        if (AllaVia.Importing.TrialImporter.SnapshotDigest(current.Snapshot) != pending.SnapshotSha256)
            throw new SidecarRequestException("Import.ReviewChanged",
                "The mapped records no longer match the saved review. Review them again before importing.");
        var created = AllaVia.Importing.TrialImporter.CreateReviewed(
            pending.SourcePath, codeReviewed, pending.TargetPath,
                Program.CurrentActor(), current, pending.ReviewId);
        // The review is deliberately retained after success.
        return new
        {
            storePath = created.StorePath, wasNoOp = created.Import.WasNoOp,
            sourceCounts = created.SourceCounts, mappedCounts = created.MappedCounts,
            reviewItems = created.ReviewItems, reviewId = pending.ReviewId,
            alreadyOpen = false
        };
        }
        catch (AllaVia.Importing.ImportFilesChangedException ex) { throw new SidecarRequestException("Import.ReviewChanged", ex.Message); }
        catch (AllaVia.ForeignDb.ForeignDatabaseException ex) { throw new SidecarRequestException("Import.Source", ex.Message); }
        catch (ArgumentException ex) { throw new SidecarRequestException("Import.InvalidMapping", ex.Message); }
        catch (JsonException) { throw new SidecarRequestException("Import.InvalidMapping",
            "The mapping or saved review is not valid JSON. Choose a reviewed mapping and review it again."); }
    }

    // The review is written in its sandbox after profile validation and is kept
    // after a successful create.
    private DatabaseImportReview? ReadPendingImport() => File.Exists(ImportReviewPath)
        ? JsonSerializer.Deserialize<DatabaseImportReview>(File.ReadAllBytes(ImportReviewPath), JsonOptions)
        : null;

    /// Read the complete profile bytes with a small defensive ceiling. This asks the
    /// phone to pass a mapping JSON document, never an arbitrary user database file.
    private static byte[] ReadImportProfileBytes(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The ceiling is 8 × 1024 × 1024 = 8,388,608 bytes. It is checked against the stream
        // length before any bytes are copied.
        if (stream.Length > 8 * 1024 * 1024)
            throw new InvalidDataException("The mapping is too large. Choose the mapping JSON, not the source database.");
        using MemoryStream text = new();
        stream.CopyTo(text);
        return text.ToArray();
    }

    /// Re-read the same bytes that were hashed and reviewed.
    private static AllaVia.Importing.ImportProfile ReadImportProfile(byte[] bytes)
    {
        // Names are matched case-insensitively here, independent of the shared JsonOptions.
        return JsonSerializer.Deserialize<AllaVia.Importing.ImportProfile>(
                bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Choose a valid import mapping.");
    }

    internal object DatabaseAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        if (action == "context")
            return new
            {
                storePath, generation = databaseGeneration,
                suggestedImportPath = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData), "AllaVia", "Databases", "Shop.gkdb"),
                // These zones are offered to the operator, never inferred from
                // location. The value is the operating system's stable ID.
                localTimeZoneId = TimeZoneInfo.Local.Id,
                suggestedTimeZones = TimeZoneInfo.GetSystemTimeZones()
                    .Select(zone => new { id = zone.Id, displayName = zone.DisplayName }).ToArray()
            };
        if (action == "chooseOpen") return new { path = NativeFileDialogs.ChooseDatabase() };
        if (action == "chooseNew") return new { path = NativeFileDialogs.ChooseNewDatabase() };
        if (action == "chooseBackup") return new { path = NativeFileDialogs.ChooseBackup(null) };
        if (action == "chooseManifest") return new { path = NativeFileDialogs.ChooseExportManifest() };
        if (action == "chooseRecoveryTarget") return new { path = NativeFileDialogs.ChooseNewRecoveryTarget(null) };
        // Every action named here is routed to DatabaseImportAction. There, any name not matched
        // explicitly is treated as a create request.
        if (action is "chooseImportSource" or "chooseImportProfile" or "compareImportCopies"
            or "inspectImportSchema" or "chooseImportRoot" or "chooseImportFile"
            or "importContext" or "reviewImport" or "createImport" or "importComparisonPage"
            or "loadImportProfile" or "saveImportProfile" or "chooseNewImportProfile")
        {
            return DatabaseImportAction(parameters, action);
        }
        if (action == "reviewBackup")
            return BackupRestorer.PreviewNewRestore(
                AbsoluteRecoveryPath(parameters, "sourcePath"));
        if (action is "restoreBackup" or "recoverExport")
        {
            if (!parameters.TryGetProperty("acknowledged", out JsonElement confirmed) ||
                confirmed.ValueKind is not JsonValueKind.True)
                throw new SidecarRequestException("RecoveryAcknowledgementRequired",
                    "Confirm recovery to a new database. Existing sign-ins and recovery keys are preserved, not reset.");
            string source = AbsoluteRecoveryPath(parameters, "sourcePath");
            string target = AbsoluteRecoveryPath(parameters, "path");
            if (!string.Equals(Path.GetExtension(target), ".gkdb", StringComparison.OrdinalIgnoreCase))
                throw new SidecarRequestException("DatabasePathRequired",
                    "Choose a new local filename ending in .gkdb.");
            if (action == "restoreBackup")
            {
                var result = BackupRestorer.RestoreNew(source, target, Program.CurrentActor(),
                    RequiredString(parameters, "expectedSha256"));
                return new { storePath = result.RestoredPath,
                    schemaVersion = result.Preview.SchemaVersion, originalSha256 = result.Preview.Sha256,
                    mode = "backup" };
            }
            // For export recovery, the folder containing manifest.json is treated as the whole
            // bundle.
            if (!string.Equals(Path.GetFileName(source), "manifest.json", StringComparison.OrdinalIgnoreCase))
                throw new SidecarRequestException("ExportManifestRequired",
                    "Choose manifest.json inside the complete export folder.");
            var restored = StoreWriter.RestoreExportBundle(Path.GetDirectoryName(source)!, target, Program.CurrentActor());
            return new { storePath = restored.DatabasePath,
                sourceSchemaVersion = restored.SourceSchemaVersion,
                schemaVersion = restored.SchemaVersion,
                fileChecksumsVerified = restored.FileChecksumsVerified,
                manifestSha256 = restored.ManifestSha256, mode = "export" };
        }
        if (action is not ("create" or "open"))
            throw new SidecarRequestException("UnknownAction", "That database action is not supported.");

        string path = RequiredString(parameters, "path");
        // Create and open accept only a fully qualified path ending in .gkdb, compared without
        // regard to case.
        if (!Path.IsPathFullyQualified(path) ||
            !string.Equals(Path.GetExtension(path), ".gkdb", StringComparison.OrdinalIgnoreCase))
            throw new SidecarRequestException("DatabasePathRequired",
                "Choose a full local .gkdb path. GAGEtrak files must go through import, not Open.");
        if (action == "create")
            path = StoreWriter.CreateShop(path, RequiredString(parameters, "displayName"),
                RequiredString(parameters, "timeZoneId"), Program.CurrentActor());
        // OpenStore reconstructs access from the store. Creation alone must not
        // reveal database data.
        OpenStore(JsonSerializer.SerializeToElement(new { path }));
        return new { storePath, created = action == "create" };
    }

    internal object DataRecoveryAction(JsonElement parameters)
    {
        // Authorization runs before the open store path is read or any dialog is shown.
        AuthorizeRequest("dataRecoveryAction", parameters);
        string action = RequiredString(parameters, "action");
        // This surface only protects and publishes whole-database meaning. CSV
        // export/import remain separate review/reporting actions elsewhere.
        string source = RequireOpenStorePath();
        if (action == "context")
            return new
            {
                storePath = source,
                suggestedExportPath = SuggestedExportPath(Path.GetDirectoryName(source)!)
            };
        if (action == "chooseExportLocation")
        {
            string? parent = NativeFolderDialog.ChooseExportParent();
            return new { path = parent is null ? null : SuggestedExportPath(parent) };
        }
        if (action == "chooseManifest")
            return new { path = NativeFileDialogs.ChooseExportManifest() };
        if (action == "chooseTarget")
            return new { path = NativeFileDialogs.ChooseNewRecoveryTarget(
                Path.GetDirectoryName(source)) };
        if (action is not ("export" or "recover"))
            throw new SidecarRequestException("UnknownAction",
                "That export or recovery action is not supported.");
        if (!parameters.TryGetProperty("acknowledged", out JsonElement acknowledged) ||
            acknowledged.ValueKind is not JsonValueKind.True)
            throw new SidecarRequestException("RecoveryConfirmationRequired",
                "Read and confirm the privacy and recovery notice before continuing.");
        if (action == "export")
        {
            string directory = AbsoluteRecoveryPath(parameters, "directoryPath");
            // The store's .partial failure markers are an implementation detail, not
            // a friendly folder name. Rejecting this up front gives a browsable reason.
            if (directory.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                throw new SidecarRequestException("ExportPathRequired",
                    "Choose an export folder name that does not end in .partial; that suffix is reserved for unfinished work.");
            using var writer = StoreWriter.Open(source, Recorder());
            writer.ExportBundle(directory, Recorder());
            return new
            {
                directoryPath = directory,
                manifestPath = Path.Combine(directory, "manifest.json"),
                checksumsVerified = true
            };
        }
        string manifest = AbsoluteRecoveryPath(parameters, "manifestPath");
        if (!string.Equals(Path.GetFileName(manifest), "manifest.json", StringComparison.OrdinalIgnoreCase))
            throw new SidecarRequestException("ExportManifestRequired",
                "Choose manifest.json inside a complete AllaVia export folder, not a CSV file or a database backup.");
        string target = AbsoluteRecoveryPath(parameters, "targetPath");
        if (!string.Equals(Path.GetExtension(target), ".gkdb", StringComparison.OrdinalIgnoreCase))
            throw new SidecarRequestException("RecoveryTargetRequired",
                "Choose a new local database filename ending in .gkdb.");
        // Case is ignored because Windows file names are case-insensitive.
        if (string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
            throw new SidecarRequestException("RecoveryTargetInUse",
                "Recover into a new database. The currently open database cannot be replaced.");
        var result = StoreWriter.RestoreExportBundle(
            Path.GetDirectoryName(manifest)!, target, Program.CurrentActor());
        return result;
    }

    private static string AbsoluteRecoveryPath(JsonElement parameters, string name)
    {
        string value = RequiredString(parameters, name);
        if (!Path.IsPathFullyQualified(value))
            throw new SidecarRequestException("RecoveryPathRequired",
                "Enter a complete path, including the drive or network location.");
        // Normalizing resolves ".." and drops a trailing separator, so "C:\a\..\b\" becomes
        // "C:\b". The .partial and extension checks then see the real final name.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(value));
    }

    private static string SuggestedExportPath(string parent)
    {
        // The name uses local time down to the second plus 8 hex characters of a GUID, so two
        // suggestions made in the same second still differ.
        string name = "AllaVia-export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
            + "-" + Guid.NewGuid().ToString("N")[..8];
        return Path.Combine(parent, name);
    }

    private DraftTransferContext OwnDraftContext()
    {
        var shop = ReadOpenShop();
        var account = CurrentAccount();
        string source = RequireOpenStorePath();
        // This produces the same text as JavaScript's encodeURIComponent, which leaves ! ' ( ) *
        // unescaped while Uri.EscapeDataString escapes them.
        static string Escape(string value) => Uri.EscapeDataString(value)
            .Replace("%21", "!", StringComparison.Ordinal).Replace("%27", "'", StringComparison.Ordinal)
            .Replace("%28", "(", StringComparison.Ordinal).Replace("%29", ")", StringComparison.Ordinal)
            .Replace("%2A", "*", StringComparison.Ordinal);
        // Only ASCII A–Z is lowercased, without culture rules, so "C:\Shop.GKDB" and
        // "c:\shop.gkdb" give one namespace; non-ASCII letters keep their case.
        string sourceIdentity = new(source.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c).ToArray());
        // With no signed-in account, the namespace ends right after the escaped path and its
        // trailing dot.
        string nameSpace = "allavia." + Escape(sourceIdentity) + "."
            + (account is null ? "" : Escape(account.EntityId) + ".");
        string drafts = Path.Combine(Path.GetDirectoryName(source)!,
            "AllaVia-drafts-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")
            + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        return new(shop.EntityId, account?.EntityId ?? "unsigned", nameSpace,
            shop.DisplayName, account?.DisplayName ?? "No individual sign-in", drafts,
            StoreReader.ReadAccessState(source, false).Mode == "open" ||
                account?.Role == "Manager");
    }

    /// <summary>
    /// Unreadable JSON at any step is reported as a draft-format error, with the promise that no
    /// record was saved.
    /// </summary>
    internal object DraftTransferAction(JsonElement parameters)
    {
        try { return DraftTransferActionCore(parameters); }
        catch (JsonException)
        { throw DraftTransferFormat.Invalid("A draft or pack is unreadable. Keep the original work for recovery; nothing was saved as a record."); }
    }

    private object DraftTransferActionCore(JsonElement parameters)
    {
        AuthorizeRequest("draftTransferAction", parameters);
        string action = RequiredString(parameters, "action");
        DraftTransferContext own = OwnDraftContext();
        if (action == "context") return own;
        if (action == "chooseDestination")
        {
            string? parent = NativeFolderDialog.ChooseExportParent();
            return new { path = parent is null ? null
                : Path.Combine(parent, Path.GetFileName(own.SuggestedPath)) };
        }
        if (action == "chooseManifest") return new { path = NativeFileDialogs.ChooseDraftManifest() };
        // Review and restore also require this, not only export.
        RequirePhoneClosed();
        // Exporting one's own drafts while the phone still owns the unencrypted
        // .draftstate file/backup would permit a pack and database to diverge.
        if (action == "export") return ExportOwnDrafts(parameters, own);
        if (action is not ("review" or "restore")) throw DraftTransferFormat.Invalid("Choose a draft transfer action.");
        string manifestPath = AbsoluteRecoveryPath(parameters, "manifestPath");
        DraftTransferManifest manifest = DraftTransferFormat.Read(manifestPath, out string fingerprint);
        DemandDraftIdentity(manifest, own);
        string bundle = Path.GetDirectoryName(manifestPath)!;
        int changed = FileDrafts.CheckTransfer(FileScope, manifest.Files, bundle);
        if (action == "review") return new { fingerprint,
            createdUtc = manifest.CreatedUtc, entries = manifest.Entries,
            fileCount = manifest.Files.Count, changedFileCount = changed,
            nameSpace = own.Namespace, shopName = own.ShopName, userName = own.UserName };
        DemandDraftConfirmation(parameters);
        // The fingerprint and namespace returned by review must come back unchanged. A pack edited
        // between review and restore, or a different open database or user, is refused.
        if (RequiredString(parameters, "fingerprint") != fingerprint || RequiredString(parameters, "namespace") != own.Namespace)
            throw DraftTransferFormat.Invalid("The reviewed pack or open database changed. Review the pack again.");
        // Authorization and identity are rechecked immediately before any drafts are written.
        AuthorizeRequest("draftTransferAction", parameters);
        var recheck = OwnDraftContext();
        if (recheck.Namespace != own.Namespace || recheck.AccountId != own.AccountId)
            throw DraftTransferFormat.Invalid("Access changed during review. Reopen My drafts before recovering.");
        int restored = FileDrafts.RestoreTransfer(FileScope, manifest.Files, bundle);
        return new { entries = manifest.Entries,
            nameSpace = own.Namespace, restoredFileCount = restored };
    }

    private object ExportOwnDrafts(JsonElement parameters, DraftTransferContext context)
    {
        DemandDraftConfirmation(parameters);
        if (RequiredString(parameters, "namespace") != context.Namespace)
            throw DraftTransferFormat.Invalid("The open database or signed-in user changed. Reopen My drafts.");
        var draftInputs = JsonSerializer.Deserialize<DraftTextInput[]>(parameters.GetProperty("entries"), JsonOptions)
            ?? throw DraftTransferFormat.Invalid("No draft entries were supplied.");
        // Null keys or values are rejected before hashing, which makes the null-forgiving
        // operators below hold.
        if (draftInputs.Any(value => value.Key is null || value.Value is null))
            throw DraftTransferFormat.Invalid("A draft entry is unreadable.");
        var localDrafts = draftInputs.Select(value => new DraftTextEntry(value.Key!, value.Value!,
            DraftTransferFormat.Hash(value.Value!))).ToArray();
        DraftTransferFormat.ValidateEntries(localDrafts);
        DemandPortableDrafts(localDrafts);
        // The commit id saved in the pack is later required to exist in the receiving database;
        // see DemandDraftIdentity.
        StoreCommitStamp origin = StoreReader.ReadCommitStamp(RequireOpenStorePath())
            ?? throw DraftTransferFormat.Invalid("The source database has no saved recovery anchor.");
        string destination = AbsoluteRecoveryPath(parameters, "directoryPath");
        // Names ending in .partial are refused because that suffix belongs to staging folders.
        if (Directory.Exists(destination) || File.Exists(destination) || destination.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
            throw DraftTransferFormat.Invalid("Choose a new folder for the draft pack. Existing files and folders are never replaced.");
        string? parent = Path.GetDirectoryName(destination);
        if (parent is null || !Directory.Exists(parent))
            throw DraftTransferFormat.Invalid("Choose an existing parent folder for the new draft pack.");
        // Staging happens inside the destination's own parent so that the final Directory.Move is
        // a rename on one volume, since Directory.Move cannot cross volumes. The .partial suffix
        // marks the folder as unfinished.
        string staged = Path.Combine(parent, ".allavia-drafts-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            Directory.CreateDirectory(staged);
            var copiedFiles = FileDrafts.CopyForTransfer(FileScope, staged);
            byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(new DraftTransferManifest(1,
                context.ShopId, context.AccountId, origin.CommandId, DateTimeOffset.UtcNow,
                localDrafts, copiedFiles.Select(file => file with { Scope = "" }).ToArray()), JsonOptions);
            // Defensive transport ceiling only.
            if (manifest.Length > 16 * 1024 * 1024) throw DraftTransferFormat.Invalid("This draft pack exceeds the supported text size. Save some work before copying it.");
            DraftTransferFormat.WriteNew(Path.Combine(staged, "drafts.json"), manifest);
            // Revalidate access after staging and publish only that one coherent
            // folder with a single rename.
            AuthorizeRequest("draftTransferAction", parameters);
            var recheck = OwnDraftContext();
            if (recheck.ShopId != context.ShopId || recheck.AccountId != context.AccountId || recheck.Namespace != context.Namespace)
                throw DraftTransferFormat.Invalid("Access changed while copying drafts. No pack was published.");
            // Directory.Move refuses an existing destination, so a folder created after the check
            // above is not replaced.
            Directory.Move(staged, destination);
            return new { directoryPath = destination, entryCount = localDrafts.Length,
                originalFileCount = copiedFiles.Count };
        }
        catch (Exception primary)
        {
            // If cleanup also fails, the original message is kept inside the new error along with
            // the staged path. If cleanup succeeds, the original exception is rethrown with its
            // stack intact.
            try { if (Directory.Exists(staged)) Directory.Delete(staged, true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                throw new SidecarRequestException("DraftTransfer.Cleanup",
                    "Copy failed. The private unfinished folder " + staged
                    + " could not be removed. Keep it private for recovery. " + primary.Message);
            }
            throw;
        }
    }

    private void DemandDraftIdentity(DraftTransferManifest manifest, DraftTransferContext context)
    {
        // Identity is checked before any pack file is examined.
        if (manifest.ShopId != context.ShopId || manifest.AccountId != context.AccountId)
            throw DraftTransferFormat.Invalid("Open the same shop database and sign in as the same AllaVia user who made this draft pack. No drafts were changed.");
        // The receiving database must contain the commit the pack was made from, so an older
        // backup or a different recovery branch is refused.
        if (!StoreReader.ContainsCommit(RequireOpenStorePath(), manifest.SourceCommitId))
            throw DraftTransferFormat.Invalid("This database predates the draft pack or belongs to a different recovery branch. Restore a backup/export made after the pack; no drafts were changed.");
        DraftTransferFormat.ValidateEntries(manifest.Entries);
        DemandPortableDrafts(manifest.Entries);
    }
}
