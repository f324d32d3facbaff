/*
 * Backs the import screens of the sidecar. It inspects a source database, loads a mapping file
 * into an edit session, and saves the edited mapping as a new JSON file next to it. It also
 * previews an import into a pending review file and later creates the separate database from that
 * review. ImportMappingAction and DatabaseImportAction share state across calls: mappingEdit holds
 * the one live edit session, and retainedImportPlan with retainedImportId keeps the last preview.
 * The order of calls matters: loadImportProfile before an editId save, and reviewImport before a
 * create call that names its reviewId. SHA-256 hashes of the mapping bytes, together with source
 * and file proofs, are compared again before anything is published or created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using AllaVia.Due;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Handles the mapping actions. Every action except chooseNewImportProfile inspects the source
    /// first, because both the schema listing and the final Validate(inspection) of a saved mapping
    /// need that inspection.
    /// </summary>
    private object ImportMappingAction(JsonElement parameters, string action)
    {
        if (action == "chooseNewImportProfile")
        {
            return new { path = NativeFileDialogs.ChooseNewImportProfile() };
        }
        var source = AbsoluteRecoveryPath(parameters, "sourcePath");
        var inspection = new AllaVia.ForeignDb.ForeignDatabaseReader().InspectSchema(source);
        MappingEdit? edit = null;
        if (action == "loadImportProfile")
        {
            // Clears the shared session before loading, so a load that throws leaves no older
            // editor that a later save could still match.
            mappingEdit = null;
            var profilePath = AbsoluteRecoveryPath(parameters, "profilePath");
            var profileBytes = ReadImportProfileBytes(profilePath);
            var profile = ReadImportProfile(profileBytes);
            profile.Validate();
            // The raw JSON object is kept beside the typed profile so a save can keep properties
            // the typed model does not know; a root that is not an object is rejected.
            var original = JsonNode.Parse(profileBytes) as JsonObject ?? throw new ImportValidationException("Choose a mapping JSON object.");
            var id = Guid.NewGuid();
            // The hash of the exact loaded bytes is stored so later saves can tell whether the
            // original file changed on disk.
            edit = new MappingEdit(id.ToString("D"), profilePath, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(profileBytes)), profile, original);
            mappingEdit = edit;
        }
        // Only plain tables with no skip reason are offered for binding; skipped tables are listed
        // apart with their reason.
        if (action is "inspectImportSchema" or "loadImportProfile")
        {
            return new
            {
                sourcePath = source,
                areas = ImportMappingCatalog.Areas,
                editId = edit?.Id,
                profile = edit?.Profile,
                tables = inspection.Tables
                    .Where(table => table is { Kind: "table", SkippedReason: null })
                    .Select(table => new { table.Name, table.Columns })
                    .ToArray(),
                excluded = inspection.Tables
                    .Where(table => table.SkippedReason != null)
                    .Select(table => new { table.Name, reason = table.SkippedReason })
                    .ToArray()
            };
        }
        // With an editId, the save must belong to the current session and the original file must
        // still hash the same. Without one, edit stays null, and the save becomes a fresh mapping
        // with a new lineage.
        if (parameters.TryGetProperty("editId", out var editId) && editId.ValueKind == JsonValueKind.String)
        {
            edit = mappingEdit;
            if (edit?.Id != editId.GetString())
            {
                throw new ImportValidationException("This mapping editor is no longer current. Load the original mapping again.");
            }
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ReadImportProfileBytes(edit.Path))) != edit.Sha256)
            {
                throw new ImportValidationException("The original mapping changed after it was loaded. Load it again before saving a copy; nothing was replaced.");
            }
        }
        var tables = JsonSerializer.Deserialize<Dictionary<string, ImportTableBinding>>(
            parameters.GetProperty("tables"),
            Protocol.JsonOptions)
            ?? throw new ImportValidationException("Select explicit source table and field bindings.");
        // An edited copy keeps the original's SourceLineage; a mapping saved from scratch gets a
        // new Guid.
        var profileSaved = new ImportProfile
        {
            SourceLineage = edit?.Profile.SourceLineage ?? Guid.NewGuid(),
            DisplayName = RequiredString(parameters, "displayName"),
            ShopTimeZoneId = RequiredString(parameters, "timeZoneId"),
            Tables = tables
        };
        profileSaved.Validate();
        var removed = new HashSet<(string Area, string Field)>();
        foreach (var removal in parameters.TryGetProperty("removedBindings", out var removedElement)
            ? JsonSerializer.Deserialize<MappingRemoval[]>(removedElement, Protocol.JsonOptions) ?? Array.Empty<MappingRemoval>()
            : Array.Empty<MappingRemoval>())
        {
            // A removal is accepted only if there is an edit, and its area is in both the saved
            // and the original mapping. The field must be in the original, must not be a catalog
            // field, and must not be mapped again. Each (area, field) pair may be named only once.
            if (removal is null || edit is null
                || !profileSaved.Tables.TryGetValue(removal.Area, out var savedTable)
                || !edit.Profile.Tables.TryGetValue(removal.Area, out var originalTable)
                || !originalTable.Fields.ContainsKey(removal.Field)
                || ImportMappingCatalog.Areas.Single(area => area.Key == removal.Area).Fields.Any(field => field.Key == removal.Field)
                || savedTable.Fields.ContainsKey(removal.Field)
                || !removed.Add((removal.Area, removal.Field)))
            {
                throw new ImportValidationException("Explicit removal must name one original additional binding in a selected category, without also mapping it.");
            }
        }
        foreach (var (area, selected) in profileSaved.Tables)
        {
            var supported = ImportMappingCatalog.Areas.Single(item => item.Key == area)
                .Fields.Select(field => field.Key).ToHashSet(StringComparer.Ordinal);
            var priorFields = edit?.Profile.Tables.GetValueOrDefault(area)?.Fields;
            // Rejects fields outside the catalog unless the original already had them. For
            // example, with catalog {serial} and original {serial, legacyNote}, selecting
            // legacyNote passes while selecting bogus throws.
            if (selected.Fields.Keys.Any(field => !supported.Contains(field) && priorFields?.ContainsKey(field) != true))
            {
                throw new ImportValidationException("The " + area + " mapping contains an unsupported AllaVia field.");
            }
            if (priorFields is not null)
            {
                // Carries the original's extra fields forward unless they were explicitly removed;
                // TryAdd keeps a value the client already sent for that key.
                foreach (var field in priorFields.Where(field => !supported.Contains(field.Key)
                    && !removed.Contains((area, field.Key))))
                {
                    selected.Fields.TryAdd(field.Key, field.Value);
                }
            }
        }
        // Starts from a clone of the loaded document so unknown top-level properties survive. A
        // new mapping is serialized from the typed profile instead.
        var document = edit is null
            ? JsonSerializer.SerializeToNode(profileSaved, Protocol.JsonOptions)!.AsObject()
            : (JsonObject)edit.Document.DeepClone();
        Set(document, "displayName", JsonValue.Create(profileSaved.DisplayName));
        Set(document, "shopTimeZoneId", JsonValue.Create(profileSaved.ShopTimeZoneId));
        // Property reuses the key's existing casing, so a file that spells it "Tables" is updated
        // in place and gets no second key.
        if (document[Property(document, "tables")] is not JsonObject savedTables)
        {
            savedTables = new JsonObject();
        }
        // The tables object is rebuilt, so areas missing from the saved profile are dropped. Each
        // kept area starts from a clone of its old object, so extra properties inside it survive.
        var tablesDocument = new JsonObject();
        foreach (var (area, binding) in profileSaved.Tables)
        {
            if (savedTables[area]?.DeepClone() is not JsonObject savedTable)
            {
                savedTable = new JsonObject();
            }
            Set(savedTable, "table", JsonValue.Create(binding.Table));
            Set(savedTable, "fields", JsonSerializer.SerializeToNode(binding.Fields, Protocol.JsonOptions));
            tablesDocument[area] = savedTable;
        }
        Set(document, "tables", tablesDocument);
        // The 8 MiB cap matches ReadImportProfileBytes, so every saved file can be read back.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, Protocol.JsonOptions);
        if (bytes.Length > 8 * 1024 * 1024)
        {
            throw new ImportValidationException("The mapping exceeds the supported size.");
        }
        // Reads back the exact bytes to be written and validates them against the source schema,
        // so what lands on disk is what was checked.
        var loaded = ReadImportProfile(bytes);
        loaded.Validate(inspection);
        var path = AbsoluteRecoveryPath(parameters, "path");
        if (!string.Equals(Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new ImportValidationException("Choose a new mapping filename ending in .json.");
        }
        var directory = Path.GetDirectoryName(path)!;
        // The return value is discarded; the call is kept for the checks ImportFiles.Resolve makes
        // on the folder and file name.
        ImportFiles.Resolve(directory, Path.GetFileName(path));
        if (!Directory.Exists(directory))
        {
            throw new ImportValidationException("Choose an existing local folder for the mapping.");
        }
        // An existing file or folder at the target is never replaced.
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw new IOException("This mapping path already exists. Reuse it for repeat import, or choose a different filename. Nothing was replaced.");
        }
        // The temporary file sits in the same folder so the final File.Move is a rename within one
        // volume. CreateNew fails rather than reuse a leftover name.
        var temporary = Path.Combine(directory, ".mapping-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                destination.Write(bytes);
                destination.Flush(flushToDisk: true);
            }
            // Hashes the original again after the copy is on disk and before it is published,
            // which narrows the window in which an outside edit could go unnoticed.
            if (edit is not null && Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ReadImportProfileBytes(edit.Path))) != edit.Sha256)
            {
                throw new ImportValidationException("The original mapping changed before publication. Load it again; no edited copy was published.");
            }
            // overwrite false makes a file that appeared since the existence check raise an
            // IOException instead of being replaced.
            File.Move(temporary, path, overwrite: false);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes a copy left
            // by a failure. A cleanup error is only logged, so the original exception, if any,
            // still propagates.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { Console.Error.WriteLine("Mapping temporary-file cleanup deferred."); }
            catch (UnauthorizedAccessException) { Console.Error.WriteLine("Mapping temporary-file cleanup deferred."); }
        }
        return new { path, loaded.SourceLineage, sourcePath = source };
    }

    /// <summary>
    /// Returns the one key that matches name ignoring case, or name itself when none matches. Keys
    /// such as "displayName" and "DisplayName" together throw, since either could be the intended
    /// one.
    /// </summary>
    private static string Property(JsonObject document, string name) =>
        document.Select(item => item.Key).Where(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray() is { Length: > 1 }
            ? throw new ImportValidationException("This mapping has ambiguous duplicate property names. Its original file was not changed.")
            : document.Select(item => item.Key)
                .SingleOrDefault(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? name;

    private static void Set(JsonObject document, string name, JsonNode? value) => document[Property(document, name)] = value;

    /// <summary>
    /// There is one pending review per state folder; each new review replaces the last.
    /// </summary>
    private string ImportReviewPath => Path.Combine(backupStateDirectory, "pending-import-review.json");

    /// <summary>
    /// Routes import actions and turns file, source, argument and JSON failures into
    /// SidecarRequestException codes the front end can show.
    /// </summary>
    private object DatabaseImportAction(JsonElement parameters, string action)
    {
        try
        {
        if (action is "inspectImportSchema" or "loadImportProfile" or "saveImportProfile" or "chooseNewImportProfile")
        {
            return ImportMappingAction(parameters, action);
        }
        if (action is "compareImportCopies" or "importComparisonPage")
        {
            return CompareImportCopies(parameters, action);
        }
        if (action == "chooseImportSource")
        {
            return new { path = NativeFileDialogs.ChooseImportSource() };
        }
        if (action == "chooseImportProfile")
        {
            return new { path = NativeFileDialogs.ChooseImportProfile() };
        }
        if (action == "chooseImportRoot")
        {
            return new { path = NativeFolderDialog.ChooseImportRoot() };
        }
        if (action == "chooseImportFile")
        {
            var root = AbsoluteRecoveryPath(parameters, "attachmentRoot");
            var file = NativeFileDialogs.ChooseImportAttachment();
            if (file is null)
            {
                return new { relativePath = (string?)null };
            }
            // The chosen file is stored relative to the attachment root and checked against that
            // root before it is returned.
            var relative = Path.GetRelativePath(root, file);
            ImportFiles.Resolve(root, relative);
            return new { relativePath = relative };
        }
        if (action == "importContext")
        {
            return new { review = ReadPendingImport() };
        }
        if (action == "reviewImport")
        {
            var source = AbsoluteRecoveryPath(parameters, "sourcePath");
            var profilePath = AbsoluteRecoveryPath(parameters, "profilePath");
            var target = TrialImporter.ValidateDestination(source, AbsoluteRecoveryPath(parameters, "path"));
            // The destination must be new, and so must any file or folder with the same name plus
            // one of these suffixes.
            if (File.Exists(target) || Directory.Exists(target) || new[] { "-wal", "-shm", "-journal" }.Any(suffix => File.Exists(target + suffix) || Directory.Exists(target + suffix)))
            {
                throw new IOException("Choose an unused destination. To retry the last reviewed import, use Resume last review.");
            }
            var profileBytes = ReadImportProfileBytes(profilePath);
            var reviewed = parameters.TryGetProperty("decisions", out var decisionsElement)
                ? JsonSerializer.Deserialize<ImportCodeDecision[]>(decisionsElement, Protocol.JsonOptions) ?? Array.Empty<ImportCodeDecision>()
                : Array.Empty<ImportCodeDecision>();
            // Code decisions are applied to the profile before preview, so the plan reflects them.
            var profile = ImportCodeReview.Apply(ReadImportProfile(profileBytes), reviewed);
            var attachments = parameters.TryGetProperty("attachmentRoot", out var rootElement) ? rootElement.GetString() : null;
            var files = parameters.TryGetProperty("fileSelections", out var filesElement)
                ? JsonSerializer.Deserialize<ImportFileSelection[]>(filesElement, Protocol.JsonOptions) ?? Array.Empty<ImportFileSelection>()
                : Array.Empty<ImportFileSelection>();
            // This single timestamp is stored in the review and passed to any later Preview, so a
            // recomputed snapshot can give the same digest.
            var reviewedAt = DateTimeOffset.UtcNow;
            var plan = TrialImporter.Preview(source, profile, reviewedAt, attachments, files);
            // Every decision must match a (Map, Code) pair the preview still found; a code that
            // vanished from the source fails the review.
            if (reviewed.Any(choice => !plan.CodeValues.Any(value => value.Map == choice.Map && value.Code == choice.Code)))
            {
                throw new ImportValidationException("A chosen source code is no longer present. Review the source again.");
            }
            // The review records the profile hash, snapshot digest, source proof and file proofs
            // that the create step checks again. Issues are grouped by code, area and message, so
            // three identical issues become one notice with count 3.
            var newReview = new DatabaseImportReview(
                Guid.NewGuid().ToString("D"),
                source,
                profilePath,
                target,
                reviewedAt,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(profileBytes)),
                TrialImporter.SnapshotDigest(plan.Snapshot),
                plan.SourceProof,
                profile.DisplayName,
                plan.SourceCounts,
                plan.MappedCounts,
                plan.Issues.GroupBy(i => (i.Code, i.Area, i.Message)).Select(g => new ImportNotice(g.Key.Code, g.Key.Area, g.Key.Message, g.Count())).ToArray(),
                plan.Issues.Count(i => i.RequiresReview))
            {
                Decisions = reviewed,
                CodeValues = plan.CodeValues,
                Coverage = plan.Coverage,
                AttachmentRoot = attachments,
                FileSelections = files,
                FileProofs = plan.FileProofs,
                FileReferences = plan.FileReferences
            };
            Directory.CreateDirectory(backupStateDirectory);
            // The temporary name carries the review id, and overwrite true lets the new review
            // replace the pending file in one move.
            var temporary = ImportReviewPath + "." + newReview.ReviewId + ".tmp";
            try
            {
                using (var destination = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(destination, newReview, Protocol.JsonOptions);
                    destination.Flush(flushToDisk: true);
                }
                File.Move(temporary, ImportReviewPath, overwrite: true);
            }
            finally
            {
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch (IOException) { Console.Error.WriteLine("Pending import review temporary-file cleanup deferred."); }
                catch (UnauthorizedAccessException) { Console.Error.WriteLine("Pending import review temporary-file cleanup deferred."); }
            }
            // Keeps the plan in memory so a create call for this same review can skip a second
            // preview.
            retainedImportPlan = plan;
            retainedImportId = newReview.ReviewId;
            return newReview;
        }
        // Only a JSON true counts; a missing flag, the string "true" or false all stop here.
        if (!parameters.TryGetProperty("acknowledged", out var acknowledged)
            || acknowledged.ValueKind != JsonValueKind.True)
        {
            throw new SidecarRequestException(
                "Import.ReviewRequired",
                "Review the mapped counts and the items that still need review before creating the separate database.");
        }
        var review = ReadPendingImport();
        // The reviewId must match the pending file, so a stale screen cannot create from a newer
        // or older review.
        if (review is null || review.ReviewId != RequiredString(parameters, "reviewId"))
        {
            throw new SidecarRequestException(
                "Import.ReviewRequired",
                "This review is no longer current. Review the source and mapping again.");
        }
        // For a non-sample import, a shop that UnlicensedSampleShop reports as unlicensed is
        // refused with License.Required; otherwise LicensedCompany is called before any file is
        // checked.
        var sample = AuthorizeSampleImport(review);
        if (!sample)
        {
            if (UnlicensedSampleShop())
            {
                throw new SidecarRequestException(
                    "License.Required",
                    SampleTrainingImportMessage);
            }
            LicensedCompany();
        }
        // The checks run in this order: mapping bytes against the reviewed hash, then the source,
        // then attached files. Any change stops the import before a plan is used.
        var savedBytes = ReadImportProfileBytes(review.ProfilePath);
        if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(savedBytes))
            != review.ProfileFileSha256)
        {
            throw new SidecarRequestException("Import.ReviewChanged", "The mapping file changed after review. Review it again.");
        }
        AllaVia.ForeignDb.ForeignDatabaseReader.VerifySourceUnchanged(review.SourcePath, review.SourceProof);
        ImportFiles.Verify(review.AttachmentRoot, review.FileSelections, review.FileProofs);
        var mapping = ImportCodeReview.Apply(ReadImportProfile(savedBytes), review.Decisions);
        // The in-memory plan is reused only for the same review id; otherwise the preview is
        // rebuilt from the saved mapping and the stored review time.
        var reviewedPlan = retainedImportId == review.ReviewId && retainedImportPlan is not null
            ? retainedImportPlan
            : TrialImporter.Preview(review.SourcePath, mapping, review.ReviewedAt, review.AttachmentRoot, review.FileSelections);
        // The rebuilt or reused snapshot must still hash to the reviewed digest, so the records
        // created are the ones reviewed.
        if (TrialImporter.SnapshotDigest(reviewedPlan.Snapshot) != review.SnapshotSha256)
        {
            throw new SidecarRequestException("Import.ReviewChanged", "The mapped records no longer match the saved review. Review them again before importing.");
        }
        var result = TrialImporter.CreateReviewed(review.SourcePath, mapping, review.TargetPath,
            Program.CurrentActor(), reviewedPlan, review.ReviewId);
        // Only imports that AuthorizeSampleImport allowed are registered by their store path.
        if (sample)
        {
            RegisterSampleImport(result.StorePath);
        }
        // completeMigration is always false here.
        return new
        {
            path = result.StorePath,
            alreadyCreated = result.Import.WasNoOp,
            result.SourceCounts,
            result.MappedCounts,
            result.ReviewItems,
            reviewId = review.ReviewId,
            completeMigration = false
        };
        }
        catch (ImportFilesChangedException error)
        {
            throw new SidecarRequestException("Import.ReviewChanged", error.Message);
        }
        catch (AllaVia.ForeignDb.ForeignDatabaseException error)
        {
            throw new SidecarRequestException("Import.Source", error.Message);
        }
        catch (ArgumentException error)
        {
            throw new SidecarRequestException(
                "Import.InvalidMapping",
                Program.ArgumentGuidance(error));
        }
        catch (JsonException)
        {
            throw new SidecarRequestException(
                "Import.InvalidMapping",
                "This mapping file is damaged. Choose the saved mapping again.");
        }
    }

    /// <summary>
    /// Returns null when no review was saved. Bad JSON raises JsonException, which
    /// DatabaseImportAction reports as Import.InvalidMapping.
    /// </summary>
    private DatabaseImportReview? ReadPendingImport()
    {
        if (!File.Exists(ImportReviewPath))
        {
            return null;
        }
        return JsonSerializer.Deserialize<DatabaseImportReview>(File.ReadAllBytes(ImportReviewPath)
            , Protocol.JsonOptions);
    }

    /// <summary>
    /// Checks the file length before reading, so picking a large source database by mistake fails
    /// fast. FileShare.Read allows other readers but no writer while the bytes are copied.
    /// </summary>
    private static byte[] ReadImportProfileBytes(string path)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (source.Length > 8 * 1024 * 1024)
        {
            throw new InvalidDataException("The mapping is too large. Choose the mapping JSON, not the source database.");
        }
        using var buffer = new MemoryStream();
        source.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Case-insensitive names let hand-edited files load. A literal JSON null becomes an
    /// InvalidDataException instead of a null profile.
    /// </summary>
    private static ImportProfile ReadImportProfile(byte[] bytes) =>
        JsonSerializer.Deserialize<ImportProfile>(bytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        ?? throw new InvalidDataException("Choose a valid import mapping.");
}
