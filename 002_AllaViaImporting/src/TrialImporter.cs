/*
 * Converts a copy of a foreign gage database into a register snapshot and commits it to a new
 * local store. Preview runs a one-shot Mapper, which archives every selected source row whole and
 * maps gages, statuses, calibrations, points, standards, instructions, files and photos into
 * revision rows with deterministic hash identities. It collects review issues, counts and coverage
 * into a plan. CreateReviewed checks that the profile, source proofs and attachment proofs still
 * match that plan, then writes the snapshot in a hidden staging folder, re-reads and digests a
 * copy, re-checks the sources, and only then moves the verified copy to an unused name. The
 * Mapper's build steps must run in their fixed order, because later steps look up gages,
 * calibrations, points and procedures that earlier steps stored.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.ForeignDb;
using AllaVia.Store;

namespace AllaVia.Importing;

/// <summary>
/// Holds no state of its own. Each Preview call builds a fresh Mapper, so separate previews share
/// nothing through this class.
/// </summary>
public static class TrialImporter
{
    /// <summary>
    /// This constant is part of the descriptor's mapping version and of the Mapper salt. Changing
    /// it changes every RevisionId, and an existing target's receipt will no longer match a new
    /// import.
    /// </summary>
    public const string MappingVersion = "private-trial-v6";

    /// <summary>
    /// Builds the plan without writing anything, and treats a null file list as no selections.
    /// importedAt sets the shop-local observed date and each calibration's RecordedAtUtc. Two
    /// previews at different instants therefore give different snapshot digests, even though their
    /// RevisionIds are the same.
    /// </summary>
    public static ImportPlan Preview(
        string sourcePath,
        ImportProfile profile,
        DateTimeOffset importedAt,
        string? attachmentRoot = null,
        IReadOnlyList<ImportFileSelection>? files = null) =>
        new Mapper(sourcePath, profile, importedAt, attachmentRoot, files ?? []).Build();

    /// <summary>
    /// Previews with no attachment root and no file selections, then imports at once. reviewId
    /// stays null, so an existing target is always refused rather than compared with a stored
    /// receipt.
    /// </summary>
    public static TrialImportResult CreateTrial(
        string sourcePath,
        ImportProfile profile,
        string targetPath,
        ActorSnapshot actor,
        DateTimeOffset importedAt) =>
        CreateReviewed(sourcePath, profile, targetPath, actor, Preview(sourcePath, profile, importedAt));

    /// <summary>
    /// Preconditions: the plan came from this same profile, and the source files and selected
    /// attachments still match the proofs taken at preview. Every check before the staging
    /// directory is created fails without touching the destination folder.
    /// </summary>
    public static TrialImportResult CreateReviewed(
        string sourcePath,
        ImportProfile profile,
        string targetPath,
        ActorSnapshot actor,
        ImportPlan plan,
        string? reviewId = null)
    {
        // The destination is validated first, so a bad path fails before any hashing or file
        // access.
        var target = ValidateDestination(sourcePath, targetPath);
        // The profile is hashed through its JSON form, the same way Mapper computes profileHash.
        // An edited binding, code mapping or time zone after review therefore produces a different
        // value.
        if (ImportSource.Hash(JsonSerializer.Serialize(profile)) != plan.ProfileSha256)
        {
            throw new InvalidDataException("The mapping changed after review. Review it again before importing.");
        }
        // The source and attachment proofs are checked here and again just before the final move,
        // so the check brackets the whole write.
        ForeignDatabaseReader.VerifySourceUnchanged(sourcePath, plan.SourceProof);
        ImportFiles.Verify(plan.AttachmentRoot, plan.FileSelections, plan.FileProofs);
        // One digest serves two purposes: it is built into the descriptor's mapping version, and
        // it is the value the re-read staged copy must reproduce.
        var digest = SnapshotDigest(plan.Snapshot);
        // The mapping version joins the constant, the profile hash and the snapshot digest, so any
        // change in mapped content gives a different descriptor. SourceSha256 maps each source
        // file key to its proven hash.
        var descriptor = new ImportDescriptor(
            "trial:" + profile.SourceLineage.ToString("D"),
            MappingVersion + ":" + plan.ProfileSha256 + ":" + digest,
            plan.SourceProof.ToDictionary(p => p.Key, p => p.Value.Sha256),
            plan.ContentSha256,
            reviewId);
        // The receipt path and the fresh-write path both report through this local function, so
        // both return the same plan counts and the same number of issues that require review.
        TrialImportResult Result(ImportResult result) => new(
            target,
            result,
            plan.ContentSha256,
            plan.SourceCounts,
            plan.MappedCounts,
            plan.Issues.Count(id => id.RequiresReview));
        // Staging sits in the target's own directory, so the final File.Move is a rename inside
        // one directory rather than a copy across volumes.
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        // The random suffix keeps runs apart. The fixed prefix is what the finally block checks
        // before it allows a recursive delete.
        var stage = Path.Combine(directory, ".trial-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        var stagedTarget = Path.Combine(stage, "trial.gkdb");
        try
        {
            if (File.Exists(target) && reviewId is not null)
            {
                // An existing target is only accepted when its recorded receipt matches this exact reviewed import.
                DemandNoCompanions(target);
                // The existing target is copied into staging and the receipt is read from that
                // copy, so the existing store is only ever opened for reading. FileShare.Read lets
                // other readers in but keeps writers out during the copy.
                var receipt = Path.Combine(stage, "receipt.gkdb");
                using (var readTarget = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var copy = new FileStream(receipt, FileMode.CreateNew, FileAccess.Write)) readTarget.CopyTo(copy);
                // The receipt is accepted only if it is present and its source system, mapping
                // version (which includes the profile hash and snapshot digest), content hash and
                // per-file source hashes all match. Anything else falls through to the refusal
                // below.
                var recorded = StoreReader.ReadImportReceipt(receipt, reviewId);
                if (recorded is not null &&
                    recorded.Value.Item1.SourceSystem == descriptor.SourceSystem &&
                    recorded.Value.Item1.MappingVersion == descriptor.MappingVersion &&
                    recorded.Value.Item1.ContentSha256 == descriptor.ContentSha256 &&
                    recorded.Value.Item1.SourceSha256.OrderBy(p => p.Key).SequenceEqual(descriptor.SourceSha256.OrderBy(p => p.Key)))
                {
                    // The recorded result is returned and nothing is written, so repeating an
                    // identical reviewed import has no further effect.
                    return Result(recorded.Value.Item2);
                }
                throw new IOException("This target belongs to another import or database. Choose a new filename; nothing was replaced.");
            }
            // This path runs when there is no reviewId or no existing file. Example: a target
            // exists and reviewId is null, so this call throws and nothing is staged.
            DemandUnusedTarget(target);
            ImportResult imported;
            // The using block ends before the copy below, so the writer is disposed and its handle
            // released before the file is duplicated.
            using (var writer = StoreWriter.Create(stagedTarget, actor))
            {
                imported = writer.Import(plan.Snapshot, descriptor, actor);
            }
            // A staged, readable copy of the exact committed database is the verified artifact.
            // It cannot become the real target via Move's replacement path. Only a file whose own
            // full non-destructive validation succeeds receives the unused destination's final name.
            var verified = Path.Combine(stage, "verified.gkdb");
            // File.Copy without overwrite into a name that is fresh inside a new stage folder, so
            // it cannot clobber anything.
            File.Copy(stagedTarget, verified);
            // The copy is read back in full and digested with the same ordering as the plan. A row
            // that is lost, added or altered during the write changes the hash and stops the
            // import before the move.
            if (SnapshotDigest(StoreReader.ReadSnapshot(verified, true)) != digest)
            {
                throw new InvalidDataException("The staged trial failed full mapped-record verification.");
            }
            ForeignDatabaseReader.VerifySourceUnchanged(sourcePath, plan.SourceProof);
            ImportFiles.Verify(plan.AttachmentRoot, plan.FileSelections, plan.FileProofs);
            // The unused-target check runs again right before the move, to catch a file or
            // companion that appeared while the store was being written.
            DemandUnusedTarget(target);
            // File.Move without the overwrite flag throws if the destination exists, so even a
            // file created after the check above is never replaced.
            File.Move(verified, target);
            return Result(imported);
        }
        finally
        {
            // Remove only the exact hidden staging directory after no database handle from it
            // remains open. A cleanup failure cannot change or endanger a committed import.
            if (Path.GetDirectoryName(Path.GetFullPath(stage)) == directory &&
                Path.GetFileName(stage).StartsWith(".trial-import-", StringComparison.Ordinal))
            {
                // The guard above limits deletion to a direct child of the target directory that
                // carries the staging prefix. The recursive delete below therefore only removes
                // this run's own staging folder.
                try
                {
                    if (Directory.Exists(stage))
                    {
                        Directory.Delete(stage, recursive: true);
                    }
                }
                catch (IOException)
                {
                    // An IOException during cleanup is only reported. The return value, or any
                    // exception already leaving the try block, passes through unchanged.
                    Console.Error.WriteLine("Import staging cleanup deferred; the import outcome is unchanged.");
                }
                catch (UnauthorizedAccessException)
                {
                    // An access error during cleanup is handled the same way: it is reported and
                    // does not change the import's result.
                    Console.Error.WriteLine("Import staging cleanup deferred; the import outcome is unchanged.");
                }
            }
        }
    }

    /// <summary>
    /// Requires a local path ending in .gkdb (case-insensitive) whose folder differs from the
    /// source file's folder. Only the two immediate parent folders are compared, so a target in a
    /// subfolder of the source directory is accepted.
    /// </summary>
    public static string ValidateDestination(string sourcePath, string targetPath)
    {
        var target = StorePathGuard.DemandLocal(targetPath);
        if (!target.EndsWith(".gkdb", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Path.GetDirectoryName(target), Path.GetDirectoryName(Path.GetFullPath(sourcePath)), StringComparison.OrdinalIgnoreCase))
        {
            throw new ImportValidationException("Choose a new local .gkdb outside the source directory. Existing stores are never replaced.");
        }
        return target;
    }

    /// <summary>
    /// Refuses a file or a directory of that name, then any database companions beside it.
    /// </summary>
    private static void DemandUnusedTarget(string target)
    {
        StorePathGuard.DemandLocal(target);
        if (File.Exists(target) || Directory.Exists(target))
        {
            throw new ImportValidationException("The destination already exists. Choose a new filename.");
        }
        DemandNoCompanions(target);
    }

    private static void DemandNoCompanions(string target)
    {
        // Existing SQLite companions would attach this ordinary file to stale database state.
        if (new[] { "-wal", "-shm", "-journal" }.Any(suffix => File.Exists(target + suffix) || Directory.Exists(target + suffix)))
        {
            throw new IOException("The destination has leftover database files beside it. Close that database and choose a different, unused filename.");
        }
    }


    /// <summary>
    /// Produces an order-independent hash of the snapshot. Properties are sorted ordinally by name,
    /// and each is written as "Name:" followed by its rows sorted by RevisionId, every row
    /// serialized as JSON of its runtime type. Newlines separate rows, and also separate one
    /// property from the next. Example: property A with rows r1 and r2 and an empty property B hash
    /// as "A:" r1 "\n" r2 "\n" "B:". Every property must hold a non-null sequence of RegisterRow.
    /// </summary>
    public static string SnapshotDigest(RegisterSnapshot snapshot)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var first = true;
        foreach (var property in typeof(RegisterSnapshot).GetProperties().OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            if (!first) hash.AppendData("\n"u8);
            first = false;
            hash.AppendData(System.Text.Encoding.UTF8.GetBytes(property.Name + ":"));
            var familyFirst = true;
            // Rows are re-sorted here, so the digest does not depend on the order of the arrays
            // passed in. Serializing by runtime type keeps members declared on derived row types.
            foreach (var row in ((System.Collections.IEnumerable)property.GetValue(snapshot)!).Cast<RegisterRow>().OrderBy(r => r.RevisionId, StringComparer.Ordinal))
            {
                if (!familyFirst) hash.AppendData("\n"u8);
                familyFirst = false;
                hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(row, row.GetType()));
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Builds one plan for one Preview call. It accumulates every register row in memory and fills
    /// the lookup dictionaries that later build steps read.
    /// </summary>
    private sealed class Mapper
    {
        private readonly ImportProfile profile;
        private readonly ImportSource source;
        /// <summary>
        /// Every produced row, keyed by RevisionId. Add keeps the first row stored under an id.
        /// ApplyImportedFailureRestrictions is the only place that overwrites an entry directly.
        /// </summary>
        private readonly Dictionary<string, RegisterRow> rows = new(StringComparer.Ordinal);
        /// <summary>
        /// The lookups below are keyed by source row key and hold only rows that were actually
        /// mapped. Later steps use them to decide whether a referenced parent exists.
        /// </summary>
        private readonly Dictionary<string, GageRevision> gages = new(StringComparer.Ordinal);
        private readonly Dictionary<string, CalibrationRevision> calibrations = new(StringComparer.Ordinal);
        private readonly Dictionary<string, CalibrationPlanPointFreeze> calibrationPoints = new(StringComparer.Ordinal);
        private readonly Dictionary<string, TestPointRevision> gagePoints = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ProcedureRevision> procedures = new(StringComparer.Ordinal);
        /// <summary>
        /// Ordered list of file references. BuildProcedures may replace an instruction's entry in
        /// place by its index.
        /// </summary>
        private readonly List<ImportFileReference> fileReferences = [];
        private readonly DateTimeOffset importedAt;
        /// <summary>
        /// The import instant expressed as a calendar date in the shop's time zone. It is the
        /// effective date for observed statuses, assignments, postings and restrictions.
        /// </summary>
        private readonly DateOnly observedOn;
        private readonly string profileHash;
        /// <summary>
        /// The first 16 characters of the salt are appended to every RevisionId. A change in
        /// mapping version, profile, the set of source file hashes or the selected file proofs
        /// therefore renews all revision ids, while entity ids stay stable per lineage, family and
        /// key.
        /// </summary>
        private readonly string salt;
        private readonly string? attachmentRoot;
        private readonly IReadOnlyList<ImportFileSelection> fileSelections;
        /// <summary>
        /// Verified file selections, keyed by source area and source row key, for example
        /// ("procedures", key).
        /// </summary>
        private readonly Dictionary<(string Area, string Key), SelectedImportFile> selectedFiles;

        internal Mapper(string path, ImportProfile profile, DateTimeOffset importedAt, string? attachmentRoot, IReadOnlyList<ImportFileSelection> fileSelections)
        {
            this.profile = profile;
            this.importedAt = importedAt;
            source = new ImportSource(path, profile);
            this.attachmentRoot = attachmentRoot;
            this.fileSelections = fileSelections;
            // A selection may only bind bytes to a file reference that the source actually holds.
            var fileKeys = source.Index("files").Keys.Select(key => ("files", key))
                .Concat(source.Index("procedures").Where(pair => pair.Value.Text("path") is { Length: > 0 }).Select(pair => ("procedures", pair.Key)))
                .Concat(source.Index("gages").Where(pair => pair.Value.Text("photoPath") is { Length: > 0 }).Select(pair => ("gages", pair.Key)))
                .ToHashSet();
            // Valid targets are every files row, procedures rows with a non-empty path, and gages
            // rows with a non-empty photoPath. A null selection, or one that points anywhere else,
            // throws before any bytes are read.
            if (fileSelections.Any(file => file is null || !fileKeys.Contains((file.SourceArea, file.SourceKey))))
            {
                throw new ImportValidationException("A selected attachment does not belong to the source file references.");
            }
            selectedFiles = ImportFiles.Read(attachmentRoot, fileSelections);
            // FindSystemTimeZoneById throws for an unknown id, so a bad profile time zone fails
            // here. An instant near midnight UTC can land on a different calendar date in the
            // shop's zone.
            observedOn = DateOnly.FromDateTime(
                TimeZoneInfo.ConvertTime(importedAt, TimeZoneInfo.FindSystemTimeZoneById(profile.ShopTimeZoneId)).DateTime);
            profileHash = ImportSource.Hash(JsonSerializer.Serialize(profile));
            // Source file hashes are sorted ordinally by key, so the salt does not depend on how
            // the source dictionary enumerates.
            salt = ImportSource.Hash(MappingVersion + "|" + profileHash + "|" + string.Join("|",
                source.Data.Source.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + ":" + p.Value.Sha256)));
            if (selectedFiles.Count > 0)
            {
                // Selected file proofs change the salt only when some are present. Previews with
                // no selections therefore share one salt regardless of the attachment root.
                salt = ImportSource.Hash(salt + "|" + JsonSerializer.Serialize(ImportFiles.OrderProofs(selectedFiles.Values.Select(file => file.Proof))));
            }
        }

        /// <summary>
        /// Places a hold on a mapped gage whose latest non-check calibration date includes a Fail,
        /// unless the gage is already retired. Example: Pass and Fail on the same latest date gives
        /// a hold; Fail on an earlier date followed by a later Pass gives none. This step must run
        /// after BuildGages and BuildCalibrations, because it reads their gages, calibrations and
        /// status events.
        /// </summary>
        private void ApplyImportedFailureRestrictions()
        {
            var completedByGage = calibrations.Values.Where(cal => !VerificationChecks.IsCheck(cal.WorkType)).ToLookup(cal => cal.GageRevisionId);
            foreach (var (sourceKey, g) in gages)
            {
                var mapped = completedByGage[g.RevisionId].ToArray();
                if (mapped.Length == 0) continue;
                var latestDate = mapped.Max(item => item.PerformedOn);
                var latest = mapped.Where(cal => cal.PerformedOn == latestDate).ToArray();
                // Any maximum-date Fail wins; equal timestamps carry no recording-order claim.
                if (!latest.Any(cal => cal.Outcome == "Fail"))
                {
                    continue;
                }
                // The id is the same one BuildGages used for the gage's observed status, so the
                // event is found whenever the source status matched.
                var currentStatus = rows.GetValueOrDefault(Revision("gage-status", sourceKey)) as StatusEvent;
                var currentDefinition = currentStatus is null ? null : (StatusDefinitionRevision?)rows[currentStatus.StatusDefinitionRevisionId];
                if (GageRetirement.IsRetired(g, currentDefinition, observedOn))
                {
                    continue;
                }
                if (currentDefinition is not null)
                {
                    // The observed label is saved as a text field before its status event is
                    // replaced below.
                    TextField(g, sourceKey, "Status observed in source copy", currentDefinition.Name);
                }
                // The hold definition has one fixed family and key, so Add returns the same row
                // for every failed gage and only one definition exists.
                var failed = Add(New<StatusDefinitionRevision>("import-hold-definition", "full-failure") with
                {
                    Name = "Out of Tolerance",
                    Color = "#b63c36",
                    ParticipatesInDueList = false,
                });
                // When an observed event exists, the restriction keeps its identity; otherwise a
                // new event receives that same RevisionId. In both cases at most one status event
                // exists per gage.
                var restriction = (currentStatus ?? New<StatusEvent>("gage-status", sourceKey)) with
                {
                    GageRevisionId = g.RevisionId,
                    StatusDefinitionRevisionId = failed.RevisionId,
                    EffectiveOn = observedOn,
                    Reason = "Import-time safety restriction: the latest verified non-check calibration date includes Fail. Original source status, dates and results remain archived; no historical hold or release time was inferred.",
                };
                // Assigned directly, because Add would return the existing observed event and
                // discard the restriction.
                rows[restriction.RevisionId] = restriction;
                source.Issues.Add(new ImportIssue(
                    "IMPORTED_FAILURE_REVIEW",
                    "gages",
                    sourceKey,
                    "Use is withheld as Out of Tolerance because the latest verified non-check calibration date includes Fail. Review return to service separately. Source status and dates are retained; the restriction begins at import. The historical start time is unknown. Same-date Pass/Fail does not establish order.",
                    true));
            }
        }

        /// <summary>
        /// Checks archive completeness for each profile area and throws if any selected row or cell
        /// lacks its archived copy. It also reports mapped rows, rows with issues and per-column
        /// statistics. It must run after every build step, because it reads the final rows and
        /// issues.
        /// </summary>
        private IReadOnlyList<ImportAreaCoverage> Coverage()
        {
            var leftovers = rows.Values.OfType<UnmappedLeftover>()
                .Where(row => row.SourceFieldName == "source_record").ToLookup(row => row.SourceEntityType);
            var output = new List<ImportAreaCoverage>();
            foreach (var (area, binding) in profile.Tables.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                var input = source.Index(area);
                // Cell counts are summed as long so that large tables cannot overflow an int.
                var sourceCells = input.Values.Sum(row => (long)row.Raw.Cells.Count);
                var archived = leftovers[area].ToArray();
                long archivedCells = 0;
                foreach (var row in archived)
                {
                    // Each archived value is parsed as a JSON object and its properties counted.
                    // Example: three rows of four cells each must archive exactly twelve
                    // properties.
                    using var document = JsonDocument.Parse(row.RawValue);
                    archivedCells += document.RootElement.EnumerateObject().LongCount();
                }
                if (archived.Length != input.Count || archivedCells != sourceCells)
                {
                    throw new InvalidDataException("Source archive coverage does not match the selected rows and cells. No import was created.");
                }
                // These family names must match the ones the build steps pass to New. Areas
                // without a family, such as results and calibrationInstructions, count zero mapped
                // rows.
                var family = area switch
                {
                    "gages" => "gage",
                    "statuses" => "status",
                    "calibrations" => "calibration",
                    "gagePoints" => "gage-point",
                    "calibrationPoints" => "calibration-point",
                    "requiredStandards" => "required-standard",
                    "standardsAtUse" => "used-standard",
                    "procedures" => "instruction",
                    "gageInstructions" => "gage-instruction",
                    "files" => "file",
                    _ => null,
                };
                // Revision includes the salt, so this check finds exactly the ids that Add stored
                // for the area's keys.
                var mappedRows = family is null ? 0 : input.Keys.Count(key => rows.ContainsKey(Revision(family, key)));
                // Rows with several issues count once. Import-wide issues have an empty key and
                // are counted only if an input row key is itself empty.
                var reviewRows = source.Issues.Where(issue => issue.Area == area && input.ContainsKey(issue.SourceKey))
                    .Select(issue => issue.SourceKey).Distinct(StringComparer.Ordinal).Count();
                var operational = area switch
                {
                    "results" => "Source lookup rows; labels may supply linked calibration conditions, not standalone operational records or final outcomes.",
                    "calibrationInstructions" => "Historical links stay archived. A current instruction is not proof of the version used for an earlier calibration.",
                    "files" => "An operational attachment may still be a missing-file reference. Check the separate byte-binding review.",
                    "procedures" => "Supported content becomes an instruction; missing source dates remain blank. Rich-text formatting may be simplified. External files and historical versions are not inferred.",
                    _ => "Operational row counts do not prove every bound field converted. Review notices and archive-only columns; all selected cells remain in the source archive.",
                };
                // For each inspected column, the coverage lists the profile fields bound to it,
                // its null and empty-text counts, and its non-empty values, computed as all typed
                // values minus empty text. Single requires exactly one inspected table with the
                // binding's name.
                output.Add(new ImportAreaCoverage(
                    area,
                    input.Count,
                    sourceCells,
                    archived.Length,
                    archivedCells,
                    mappedRows,
                    input.Count - mappedRows,
                    reviewRows,
                    operational,
                    [.. source.Data.Inspection.Tables.Single(table => table.Name == binding.Table).Coverage.Select(column => new ImportColumnCoverage(
                        column.Name,
                        [.. binding.Fields.Where(field => field.Value == column.Name).Select(field => field.Key).Order(StringComparer.Ordinal)],
                        column.Null,
                        column.EmptyText,
                        column.Integer + column.Real + column.Text + column.Blob - column.EmptyText))]));
            }
            return output;
        }

        /// <summary>
        /// Runs in a fixed order: shop row, whole-row archive and review display for every area,
        /// the mapping steps, import-wide issues, warning rows, and finally the ordered snapshot.
        /// </summary>
        internal ImportPlan Build()
        {
            Add(New<ShopRevision>("shop", "main") with
            {
                DisplayName = profile.DisplayName,
                TimeZoneId = profile.ShopTimeZoneId,
                LicensedToDisplayName = null,
                DueListHorizonDays = 30,
                IncludePastDue = true,
            });
            var gageRows = source.Index("gages");
            var results = source.Index("results");
            // Every profile area is archived, including areas no build step maps, such as results
            // and calibrationInstructions.
            foreach (var area in profile.Tables.Keys)
            {
                foreach (var row in source.Index(area).Values)
                {
                    // Every selected source row is archived whole, whether or not it maps.
                    Add(New<UnmappedLeftover>("source-" + area, row.Key) with
                    {
                        SourceEntityType = area,
                        SourceExternalKey = row.Key,
                        SourceFieldName = "source_record",
                        RawValueKind = "typed_sqlite_row_json",
                        RawValue = row.RawJson(),
                    });
                    // Each profile field shows the raw cell from its bound column. Resolved labels
                    // are added where a reference or code can be looked up, so reviewers see
                    // meanings beside the raw codes.
                    var display = profile.Tables[area].Fields.ToDictionary(field => field.Key, field => row.Raw.Cells[field.Value]);
                    if (row.Text("gageKey") is { } gageRef && gageRows.TryGetValue(gageRef, out var gageRow))
                        display["gageIdInThisCopy"] = new ForeignCell("text", gageRow.Text("id"));
                    if (row.Text("resultKey") is { } resultRef && results.TryGetValue(resultRef, out var result))
                        display["asFoundCondition"] = new ForeignCell("text", result.Text("name"));
                    // This call warns with the default setting, so each row with an unverified
                    // interval unit gets its INTERVAL_UNIT_REVIEW warning here, once per row.
                    if (IntervalUnit(row) is { } unitMeaning)
                        display["intervalUnitMeaning"] = new ForeignCell("text", unitMeaning);
                    // Only the meanings "Variable" and "Attribute" are shown. Other mapped strings
                    // are left out of the display.
                    if (row.Text("pointKind") is { } pointKind && profile.PointKinds.GetValueOrDefault(pointKind) is "Variable" or "Attribute")
                        display["pointKindMeaning"] = new ForeignCell("text", profile.PointKinds[pointKind]);
                    if (row.Text("outcome") is { } outcome && profile.Outcomes.GetValueOrDefault(outcome) is "Pass" or "Fail")
                        display["outcomeMeaning"] = new ForeignCell("text", profile.Outcomes[outcome]);
                    Add(New<UnmappedLeftover>("display-" + area, row.Key) with
                    {
                        SourceEntityType = area,
                        SourceExternalKey = row.Key,
                        SourceFieldName = "review_fields",
                        RawValueKind = "typed_review_fields_json",
                        RawValue = JsonSerializer.Serialize(display),
                    });
                }
            }
            // Later steps read the dictionaries that earlier steps fill: calibrations need gages,
            // points need both, standards need points, links need procedures, and files need
            // calibrations.
            BuildGages();
            BuildCalibrations();
            ApplyImportedFailureRestrictions();
            BuildPoints();
            BuildStandards();
            BuildProcedures();
            BuildFiles();
            BuildPhotos();
            // These three issues are always added and always require review, so a plan's review
            // count is never zero.
            source.Issues.Add(new ImportIssue("TRIAL_MAPPING", "import", "", "Trial mapping only. Review source warnings before relying on this as an operational register.", true));
            source.Issues.Add(new ImportIssue("ORIGINAL_ATTRIBUTION", "import", "", "Import recorder/time describe this transfer, not an authenticated historical recorder or approval.", true));
            source.Issues.Add(new ImportIssue("UNSELECTED_CONTENT", "import", "", "Only profile-selected business tables were transferred. Unselected content and access settings were not imported. Instruction content remains private, not a redistributable product asset.", true));
            foreach (var (issue, index) in source.Issues.Select((issue, index) => (issue, index)))
            {
                // Each warning row is keyed by the issue's position in the list, so the row ids
                // follow the order in which the build steps raised the issues.
                Add(New<ImportWarning>("warning", index.ToString(CultureInfo.InvariantCulture)) with
                {
                    Code = issue.Code,
                    Message = issue.Message,
                    AffectedEntityType = issue.Area,
                    AffectedExternalKey = issue.SourceKey,
                });
            }
            var snapshot = new RegisterSnapshot();
            // Each array property receives the rows whose runtime type exactly equals its element
            // type, sorted by RevisionId. A row whose type has no matching property is left out of
            // the snapshot.
            foreach (var property in typeof(RegisterSnapshot).GetProperties())
            {
                var elementType = property.PropertyType.GenericTypeArguments.Single();
                // Snapshot identity must not depend on SQLite rowid or source iteration order.
                var ordered = rows.Values.Where(r => r.GetType() == elementType)
                    .OrderBy(r => r.RevisionId, StringComparer.Ordinal).ToArray();
                var array = Array.CreateInstance(elementType, ordered.Length);
                for (var index = 0; index < ordered.Length; index++) array.SetValue(ordered[index], index);
                property.SetValue(snapshot, array);
            }
            // Source counts come from the inspected table sizes. Mapped counts group every row by
            // runtime type name, including archive and warning rows.
            return new ImportPlan(
                profile, snapshot, source.Issues.AsReadOnly(),
                profile.Tables.ToDictionary(p => p.Key, p => source.Data.Tables[p.Value.Table].Count),
                rows.Values.GroupBy(r => r.GetType().Name).ToDictionary(g => g.Key, g => g.Count()),
                source.Data.Source, profileHash, salt)
            {
                // These values are computed after the constructor call, when every issue and row
                // already exists, so the review counts in the coverage are complete.
                CodeValues = CodeValues(),
                Coverage = Coverage(),
                AttachmentRoot = attachmentRoot,
                FileSelections = fileSelections,
                FileProofs = [.. selectedFiles.Values.Select(file => file.Proof)],
                FileReferences = fileReferences,
            };
        }

        /// <summary>
        /// Lists each distinct non-blank code per category with its number of uses across the
        /// listed areas and the profile's reviewed meaning, or null when that code is unmapped.
        /// Example: pointKind "V" used in three gage points and two calibration points gives one
        /// PointKinds entry with count 5.
        /// </summary>
        private IReadOnlyList<ImportCodeValue> CodeValues()
        {
            return [.. new[]
            {
                ("PointKinds", "gagePoints", "pointKind"), ("PointKinds", "calibrationPoints", "pointKind"),
                ("StatusMeanings", "statuses", "name"), ("Outcomes", "calibrations", "outcome"),
                ("IntervalUnits", "gages", "intervalUnit"), ("IntervalUnits", "calibrations", "intervalUnit"),
            }.SelectMany(use => source.Rows(use.Item2).Select(row => new { use.Item1, Value = row.Text(use.Item3) }))
                .Where(value => !string.IsNullOrWhiteSpace(value.Value))
                .Select(value => new { value.Item1, Value = value.Value! })
                .GroupBy(value => new { value.Item1, Value = value.Value })
                .OrderBy(group => group.Key.Item1, StringComparer.Ordinal).ThenBy(group => group.Key.Value, StringComparer.Ordinal)
                .Select(group => new ImportCodeValue(
                    group.Key.Item1, group.Key.Value, group.Count(),
                    ImportCodeReview.Values(profile, group.Key.Item1).GetValueOrDefault(group.Key.Value)))];
        }

        /// <summary>
        /// Maps statuses first, so each gage can find its status revision by key. It then maps
        /// gages with their detail, observed status, assignment, schedule, posted due date and
        /// source-only text fields.
        /// </summary>
        private void BuildGages()
        {
            var statuses = source.Index("statuses");
            var statusRevisions = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, row) in statuses)
            {
                var visible = row.Text("name") ?? "";
                // The meaning is looked up by the visible label, not by the row key, so two
                // statuses with the same label share one meaning.
                var meaning = profile.StatusMeanings.GetValueOrDefault(visible);
                if (meaning is null)
                    row.Warn("STATUS_MEANING", "The status label is preserved; its operational meaning needs review.");
                var includeInDue = row.Boolean("includeInDue");
                if (meaning is not null && includeInDue is null)
                    row.Warn("STATUS_DUE_REVIEW", "The status meaning is mapped, but its due-list participation is unverified. It is not enabled for due work.");
                // A status joins the due list only when its meaning is mapped and includeInDue is
                // explicitly true. Unmapped statuses are stored as "unverified_import" and stay
                // out of the due list.
                statusRevisions[key] = Add(New<StatusDefinitionRevision>("status", key) with
                {
                    Name = visible,
                    Meaning = meaning ?? "unverified_import",
                    Color = "#718277",
                    ParticipatesInDueList = meaning is not null && includeInDue == true,
                }).RevisionId;
            }
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (key, row) in source.Index("gages"))
            {
                var id = row.Text("id");
                // A blank id skips the gage entirely. It never enters gages, so its calibrations,
                // points and photo warn later as unmapped.
                if (string.IsNullOrWhiteSpace(id))
                {
                    row.Warn("GAGE_ID_MISSING", "Gage not imported because its ID is missing. The source row is kept for review.");
                    continue;
                }
                // Preserve the literal revised collision, even when the shop approves reuse of a retired ID.
                if (!ids.Add(id)) throw new InvalidDataException("Duplicate physical gage IDs require review; no renaming was performed.");
                // Each gage gets its own template, keyed by the source key. BuildPoints attaches
                // the gage's plan points to it.
                var reviewedTemplate = Add(New<TemplateRevision>("gage-template", key) with
                {
                    Name = id + " — imported measurement plan",
                });
                // GageUuid uses only the lineage and the source key, not the salt, so it stays the
                // same when the profile or sources change.
                var reviewedGage = New<GageRevision>("gage", key) with
                {
                    GageUuid = GageUuid(key), HumanGageId = id,
                    Description = row.Text("description") ?? "", Notes = row.Text("notes"),
                    SerialNumber = row.Text("serial"), AssetNumber = row.Text("asset"),
                    Model = row.Text("model"), MeasurementUnit = row.Text("unit"),
                    TypePickListItemRevisionId = Term("kind", row.Text("type")),
                    ManufacturerOrganizationRevisionId = Organization("manufacturer", row.Text("manufacturer")),
                    OwnerOrganizationRevisionId = Organization("unclassified_owner", row.Text("owner")),
                    OwnershipKind = "",    // Distinct source owner; never inferred as personal recorder.
                    HomePlaceRevisionId = Place("storage", row.Text("storage")),
                    DefaultProviderOrganizationRevisionId = Organization("provider", row.Text("nextProvider")),
                    EstimatedCalibrationHours = row.Number("estimatedHours"),
                    EstimatedCalibrationCost = row.Number("estimatedCost"), IsReferenceStandard = row.Boolean("referenceStandard") ?? false,
                    TraceabilityIdentifier = row.Text("traceability"), Resolution = row.Number("resolution"),
                    ServiceDate = row.Date("serviceDate"), RetirementDate = row.Date("retirementDate"),
                    // An assigned, reviewable blank provides a unique handle for a later guided import.
                    TemplateRevisionId = reviewedTemplate.RevisionId,
                };
                // The stored instance returned by Add is the one kept in gages, so later steps
                // reference the exact row in the snapshot.
                var gage = Add(reviewedGage);
                gages[key] = gage;
                Add(New<GageDetailRevision>("gage-detail", key) with
                {
                    GageRevisionId = gage.RevisionId, DrawingNumber = row.Text("drawing"),
                    DrawingDate = row.Date("drawingDate"), ChangeLevel = row.Text("changeLevel"),
                    PurchaseDate = row.Date("purchaseDate"), PurchaseCost = row.Number("purchaseCost")
                });
                if (row.Text("statusKey") is { } statusRef)
                {
                    // A status key that is not among the mapped statuses is warned about, and no
                    // status event is created for the gage.
                    if (statusRevisions.TryGetValue(statusRef, out var statusRef2))
                    {
                        // Do not manufacture a "last changed" date. The current source status
                        // was observed in this copy, whose creation moment is import time.
                        Add(New<StatusEvent>("gage-status", key) with
                        {
                            GageRevisionId = gage.RevisionId,
                            StatusDefinitionRevisionId = statusRef2,
                            EffectiveOn = observedOn,
                            Reason = "Status observed in source copy at import; original transition date not asserted.",
                        });
                    }
                    else
                    {
                        row.Warn("STATUS_REFERENCE", "The source status reference could not be matched. No source status was imported.");
                    }
                }
                if (row.Text("assignment") is { Length: > 0 } assignment)
                {
                    // The source has one current label. Preserve it as unclassified history; never
                    // turn a location label into a person or estimated tool-room storage place.
                    Add(New<AssignmentEvent>("assignment", key) with
                    {
                        GageRevisionId = gage.RevisionId,
                        EffectiveOn = observedOn,
                        AssigneePlaceRevisionId = Place("unclassified_assignment", assignment),
                        RawSourceText = assignment,
                        SourceKind = "imported_unclassified",
                        Reason = "Source assignment label preserved without identifying it as a person or physical location.",
                    });
                }
                var nextDue = row.Date("nextDue");
                // With no posted due date the schedule means no schedule and has no kind or
                // reason. Otherwise it is manual, and the source date is kept unchanged.
                var schedule = Add(New<ScheduleRevision>("schedule", key) with
                {
                    GageRevisionId = gage.RevisionId,
                    Meaning = nextDue is null ? ScheduleMeaning.NoSchedule : ScheduleMeaning.Scheduled,
                    ScheduleKind = nextDue is null ? null : "manual",
                    ManualDueDate = nextDue,
                    ManualDueReason = nextDue is null ? null : "Posted due date imported unchanged. Interval semantics require review.",
                });
                if (nextDue is DateOnly manualDue)
                {
                    Add(New<PostedDueDate>("posted-due", key) with
                    {
                        GageRevisionId = gage.RevisionId,
                        ScheduleRevisionId = schedule.RevisionId,
                        LocalDueDate = manualDue,
                        Provenance = "imported_posted_fact",
                        PostedOn = observedOn,
                        SourceNote = "Observed in imported copy; no original posting time or interval calculation asserted.",
                    });
                }
                // The warning is raised only when an interval amount or unit text exists. A gage
                // with only a due date gets none.
                if ((row.Text("interval") is { Length: > 0 } || row.Text("intervalUnit") is { Length: > 0 }))
                {
                    row.Warn("SCHEDULE_REVIEW", "Posted due date retained. Decoded interval labels do not establish recurrence, rounding or skip rules. Review the schedule before completing new calibration work.");
                }
                TextField(gage, key, "Interval amount (source; not activated)", row.Text("interval"));
                // The mapped meaning is preferred, and the raw code is used when there is no
                // mapping. warn is false because the archive step already warned about this row.
                TextField(gage, key, "Interval unit (source; not activated)", IntervalUnit(row, warn: false) ?? row.Text("intervalUnit"));
                TextField(gage, key, "Last calibration date (source register)", row.Text("lastCalibration"));
                // Example: a posted due date earlier than the last calibration date keeps both
                // dates and adds one review warning.
                if (row.Date("lastCalibration") is { } last && nextDue is { } due && due < last)
                {
                    row.Warn("DUE_DATE_REVIEW", "Posted due date precedes the source register's last calibration date. Both are retained unchanged; no sentinel-date interpretation was imposed.");
                }
                TextField(gage, key, "Operating range (source)", row.Text("range"));
                TextField(gage, key, "Resolution (source)", row.Text("resolution"));
                TextField(gage, key, "Accuracy / upper tolerance (source)", row.Text("upperTolerance"));
                TextField(gage, key, "Accuracy / lower tolerance (source)", row.Text("lowerTolerance"));
                TextField(gage, key, "Additional shop field (source)", row.Text("custom"));
            }
        }

        /// <summary>
        /// A row becomes a completed calibration only if its gage is mapped, its work date parses,
        /// its outcome maps to Pass or Fail, and completed is explicitly true. Every other row is
        /// warned and skipped. Afterwards the step flags gages with partial history and register
        /// dates that disagree.
        /// </summary>
        private void BuildCalibrations()
        {
            var results = source.Index("results");
            var calRows = source.Index("calibrations");

            foreach (var (key, row) in calRows)
            {
                var gageRef = row.Text("gageKey");
                if (gageRef is null || !gages.TryGetValue(gageRef, out var gage))
                {
                    row.Warn("CALIBRATION_GAGE_MISSING", "Calibration retained for review because its gage was not mapped.");
                    continue;
                }
                var performedLocal = row.LocalDateTime("performedAt");
                if (performedLocal is not { } performed)
                {
                    row.Warn("CALIBRATION_DATE_MISSING", "Calibration kept for review because its work date is missing or invalid.");
                    continue;
                }
                // The outcome is the profile's meaning for the raw code. A missing or unmapped
                // code gives null, which the check below rejects.
                var outcome = row.Text("outcome") is { } outcomeCode &&
                    profile.Outcomes.TryGetValue(outcomeCode, out var mappedOutcome) ? mappedOutcome : null;

                // Never upgrade a dated register row to a completed pass merely because a
                // string happens to say "Pass". Without a verified boolean, retain evidence
                // but do not add "Completed" to its reviewed text.
                if (outcome is not ("Pass" or "Fail") || row.Boolean("completed") != true)
                {
                    row.Warn("CALIBRATION_RESULT_REVIEW", "This record is available in Import review. Its final result or completion could not be verified, so it was not imported as a completed calibration.");
                    continue;
                }

                var asFound = row.Text("asFoundCondition");
                // A resolved result label overrides the row's own as-found text. If the result row
                // has no name, the row's text is kept.
                if (row.Text("resultKey") is { } resultRef && results.TryGetValue(resultRef, out var result))
                {
                    asFound = result.Text("name") ?? asFound;
                }

                var dueSnapshot = row.Date("nextDue");
                // Archived dates remain per-copy evidence; do not create a second source
                // of repeated business meaning or a future-only leaky fact here.
                    if (dueSnapshot is DateOnly due && due < DateOnly.FromDateTime(performed))
                    {
                        row.Warn("DUE_DATE_REVIEW", "Historical due date precedes the performed date. It remains unchanged and was not interpreted as a blank, sentinel or new overdue task.");
                    }

                // PerformedOn is the date part of the shop-local work time. RecordedAtUtc is the
                // import instant, not a source value.
                var calibration = Add(New<CalibrationRevision>("calibration", key) with
                {
                    GageRevisionId = gage.RevisionId,
                    State = CalibrationState.Completed,
                    PerformedOn = DateOnly.FromDateTime(performed),
                    RecordedAtUtc = importedAt,
                    TechnicianPersonRevisionId = Person(row.Text("performer")),
                    DepartmentPickListItemRevisionId = Term("department", row.Text("department")),
                    WorkType = row.Text("workType") ?? "",
                    AsFoundCondition = asFound ?? "",
                    Outcome = outcome,
                    Findings = row.Text("findings"),
                    ActionRequired = row.Text("action"),
                    CertificateNumber = row.Text("certificate"),
                    ActualCost = row.Number("actualCost"),
                    ActualHours = row.Number("actualHours"),
                    AccountReference = row.Text("account"),
                    CustomerReference = row.Text("customer"),
                    UncertaintyValue = row.Number("uncertainty"),
                    FrozenDescription = row.Text("frozenDescription"),
                    FrozenModel = row.Text("frozenModel"),
                    FrozenSerialNumber = row.Text("frozenSerial"),
                    FrozenMeasurementUnit = row.Text("frozenUnit"),
                    DueDateAtCompletion = dueSnapshot,
                    ScheduleMeaningAtCompletion = dueSnapshot is null ? ScheduleMeaning.NoSchedule : ScheduleMeaning.Scheduled,
                    DueInputsSnapshot = "Imported recorded due date, not recomputed. See original source record in Import review.",
                });
                calibrations[key] = calibration;
                // A local time is stored only when the raw text is longer than a bare
                // ten-character date. The format drops trailing zero fractions, so 14:05:00.500
                // becomes "14:05:00.5". RequestSha256 hashes the row's archived JSON.
                Add(New<CalibrationDetailRevision>("calibration-detail", key) with
                {
                    CalibrationRevisionId = calibration.RevisionId,
                    PerformedLocalTime = row.Text("performedAt")!.Length > 10
                        ? performed.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture)
                        : null,
                    ShopTimeZoneId = profile.ShopTimeZoneId,
                    EstimatedHours = row.Number("estimatedHours"),
                    EstimatedCost = row.Number("estimatedCost"),
                    RequestSha256 = ImportSource.Hash(row.RawJson()),
                    RevisionReason = "Imported history. Original adjustment/approval/recorder facts were not invented.",
                });
            }

            // Verification history needs no extra operational field: a pass/fail check is
            // already a CalibrationRevision, recognized by its profile-reviewed work type.
            // A gage never checked this way still has no current verification.

            foreach (var grouped in calRows.Values.Where(row => row.Text("gageKey") is not null).GroupBy(row => row.Text("gageKey")!))
            {
                // Raises one issue per mapped gage that has any skipped source calibration.
                // Example: five source rows with four mapped give one issue.
                if (gages.ContainsKey(grouped.Key) && grouped.Any(row => !calibrations.ContainsKey(row.Key)))
                {
                    source.Issues.Add(new ImportIssue(
                        "CALIBRATION_HISTORY_PARTIAL",
                        "gages", grouped.Key,
                        "Some source calibrations remain in Import review. The operational history and its latest completed date are only the verified subset; the source register's last date is retained separately, not proof of a passing calibration.",
                        true));
                }
            }

            // Check work types are excluded here, matching the restriction step, so only non-check
            // calibrations set the verified latest date.
            var latestByGage = calibrations.Values
                .Where(cal => !VerificationChecks.IsCheck(cal.WorkType))
                .GroupBy(cal => cal.GageRevisionId)
                .ToDictionary(group => group.Key, group => group.Max(cal => cal.PerformedOn));
            foreach (var (sourceKey, row) in source.Index("gages"))
            {
                if (gages.TryGetValue(sourceKey, out var gage))
                {
                    var existing = row.Date("lastCalibration");
                    // Warns when the register date differs from the latest verified date, or when
                    // no verified history exists at all. A gage with no register date gets no
                    // warning.
                    if (existing is { } date && (!latestByGage.TryGetValue(gage.RevisionId, out var latest) || date != latest))
                    {
                        row.Warn("LAST_CALIBRATION_DATE_REVIEW", "The source register's last calibration date differs from the verified imported history. Both are kept separately for review; neither date was changed to make them match.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the profile's meaning for the unit code. A blank code returns null silently, and
        /// an unmapped code returns null with an optional warning.
        /// </summary>
        private string? IntervalUnit(SourceRow row, bool warn = true)
        {
            var source = row.Text("intervalUnit");
            if (source is not { Length: > 0 }) return null;
            var mapped = profile.IntervalUnits.GetValueOrDefault(source);
            if (mapped is null && warn)
                row.Warn("INTERVAL_UNIT_REVIEW", "Interval unit is unverified. The original code and amount remain separate; no no-schedule meaning or recurrence was inferred.");
            return mapped;
        }

        /// <summary>
        /// Creates a row of type T with required strings set to empty. It gives the row a salt-free
        /// EntityId, a salted RevisionId and the external key "family:key".
        /// </summary>
        private T New<T>(string family, string key) where T : RegisterRow
        {
            var row = (T)Activator.CreateInstance<T>()!;
            // Placeholder strings are replaced by initializers.
            foreach (var property in typeof(T).GetProperties())
            {
                if (property.PropertyType == typeof(string) && Attribute.IsDefined(property, typeof(System.Runtime.CompilerServices.RequiredMemberAttribute)))
                    property.SetValue(row, "");
            }
            // The record clone keeps its runtime type, so the cast back to T holds.
            var local = (T)((RegisterRow)row with {
            EntityId = Identity(family, key),
            RevisionId = Revision(family, key),
            ExternalKey = family + ":" + key });
            return local;
        }

        private T Add<T>(T row) where T : RegisterRow
        {
            // Repeated imports of this exact lineage+external-key resolve to one row.
            if (rows.TryGetValue(row.RevisionId, out var existing))
                return (T)existing;
            rows.Add(row.RevisionId, row);
            return row;
        }

        /// <summary>
        /// Null-character separators keep family "a" with key "bc" distinct from family "ab" with
        /// key "c".
        /// </summary>
        private string Identity(string family, string key) =>
            "import-" + ImportSource.Hash(profile.SourceLineage + "\0" + family + "\0" + key);

        private string Revision(string family, string key) =>
            Identity(family, key) + "-" + salt[..16];

        /// <summary>
        /// The first 16 bytes of the decoded hash form the Guid, so the value depends only on
        /// lineage and key.
        /// </summary>
        private Guid GageUuid(string key) => new(Convert.FromHexString(ImportSource.Hash(profile.SourceLineage + "\0gage\0" + key))[..16]);

        /// <summary>
        /// People are keyed by the exact name text, so names that differ in case or spacing become
        /// separate people.
        /// </summary>
        private string? Person(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return Add(New<PersonRevision>("performer", name) with { DisplayName = name, IsActive = true }).RevisionId;
        }

        /// <summary>
        /// The kind is also the family, so one name used as both manufacturer and provider produces
        /// two organizations.
        /// </summary>
        private string? Organization(string kind, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return Add(New<OrganizationRevision>(kind, name) with { DisplayName = name, Kind = kind, IsActive = true }).RevisionId;
        }

        private string? Place(string kind, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return Add(New<PlaceRevision>(kind, name) with { DisplayName = name, Kind = kind, IsActive = true }).RevisionId;
        }

        /// <summary>
        /// One pick list per kind is created the first time a non-blank term of that kind appears.
        /// Each item is keyed by kind and name.
        /// </summary>
        private string? Term(string kind, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            var list = Add(New<PickListRevision>("list", kind) with
            {
                ShopRevisionId = Revision("shop", "main"), Name = kind, Purpose = kind,
            });
            return Add(New<PickListItemRevision>("term-" + kind, name) with
            {
                PickListRevisionId = list.RevisionId, StableItemId = Identity("term-" + kind, name), DisplayName = name,
            }).RevisionId;
        }

        /// <summary>
        /// A null value adds nothing, but an empty string is stored. Each field name has one
        /// definition shared by all gages and one value row per gage key.
        /// </summary>
        private void TextField(GageRevision gage, string key, string name, string? value)
        {
            if (value is null)
                return;

            var definition = Add(New<CustomFieldDefinitionRevision>("source-field", name) with { TargetEntityType = "gage", Name = name, FieldType = CustomFieldType.Text });
            Add(New<CustomFieldValue>("source-field-value:" + name, key) with
            {
                TargetRevisionId = gage.RevisionId, DefinitionRevisionId = definition.RevisionId,
                ValueType = CustomFieldType.Text, TextValue = value
            });
        }

        /// <summary>
        /// Returns a kind only for the mapped meanings Variable or Attribute. Anything else warns
        /// and returns null, and callers then skip the point.
        /// </summary>
        private TestPointKind? PointKind(SourceRow row)
        {
            var mapped = row.Text("pointKind") is { } source && profile.PointKinds.TryGetValue(source, out var visible) ? visible : null;
            if (mapped == "Variable") return TestPointKind.Variable;
            if (mapped == "Attribute") return TestPointKind.Attribute;
            row.Warn("POINT_KIND_REVIEW", "Point type is not mapped. Original measurements retained rather than assigned a guessed test type.");
            return null;
        }

        /// <summary>
        /// Compares the limits only when both are present. The values themselves are never changed.
        /// </summary>
        private static void ReviewPointLimits(SourceRow row, decimal? minimum, decimal? maximum)
        {
            if (minimum is { } low && maximum is { } high && low > high)
                row.Warn("POINT_LIMITS_REVIEW", "The source minimum exceeds the maximum. Both limits were retained as imported; nothing was swapped, corrected or reevaluated.");
        }

        /// <summary>
        /// Groups points by parent key, in order of first appearance, with missing parents grouped
        /// together. Example: "2) B", "1) A", "3) C" sort to 1, 2, 3, but if one name lacks a
        /// prefix or a number repeats, source order is kept. "10. Depth" matches the prefix, while
        /// "1.5 mm" does not, because the dot is followed by a digit rather than whitespace.
        /// </summary>
        private IEnumerable<KeyValuePair<string, SourceRow>> OrderedPoints(string area, string parentField)
        {
            foreach (var group in source.Index(area).GroupBy(pair => pair.Value.Text(parentField), StringComparer.Ordinal))
            {
                var rows = group.Select(pair =>
                {
                    var name = pair.Value.Text("name") ?? "";
                    var match = System.Text.RegularExpressions.Regex.Match(name, @"^\s*([0-9]{1,9})[.)]\s+\S", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
                    // At most nine digits are matched, so int.Parse cannot overflow.
                    return new { pair, prefix = match.Success ? (int?)int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : null };
                }).ToArray();
                // Complete numeric prefixes prove intended display order. Incomplete imports
                // keep their original order instead of guessing one parent/source convention.
                var ordered = rows.All(item => item.prefix is not null) && rows.Select(item => item.prefix).Distinct().Count() == rows.Length
                    ? rows.OrderBy(item => item.prefix)
                    : rows.AsEnumerable();
                foreach (var item in ordered) yield return item.pair;
            }
        }

        private void BuildPoints()
        {
            foreach (var (key, row) in OrderedPoints("gagePoints", "gageKey"))
            {
                // Rows whose gage is not mapped are warned and skipped, so no point is attached to
                // an absent template.
                if (row.Text("gageKey") is not { } g || !gages.TryGetValue(g, out var gage)) { row.Warn("PLAN_GAGE_MISSING", "Measurement plan point retained because its gage was not mapped."); continue; }
                if (PointKind(row) is not { } kind) continue;
                // DisplayOrder counts every gage point mapped so far, across all gages. Within one
                // template the numbers rise in order but need not start at zero or be consecutive.
                var point = Add(New<TestPointRevision>("gage-point", key) with
                {
                    // GageRevision.TemplateRevisionId is the current authority. Never orphan an
                    // imported point while GageRevision remains draft-oriented and no assignment fact exists.
                    TemplateRevisionId = gage.TemplateRevisionId,
                    DisplayOrder = gagePoints.Count,
                    Name = row.Text("name") ?? "", Kind = kind, Unit = row.Text("unit"),
                    Nominal = row.Number("nominal"), Minimum = row.Number("minimum"), Maximum = row.Number("maximum"),
                    Comments = row.Text("comments"), DecimalPrecision = row.Precision("precision"),
                    LowerTolerance = row.Number("lowerTolerance"), UpperTolerance = row.Number("upperTolerance"),
                });
                ReviewPointLimits(row, point.Minimum, point.Maximum);
                gagePoints[key] = point;
            }
            foreach (var (key, row) in OrderedPoints("calibrationPoints", "calibrationKey"))
            {
                if (row.Text("calibrationKey") is not { } c || !calibrations.TryGetValue(c, out var calibration)) { row.Warn("READING_CALIBRATION_MISSING", "Historical point/readings retained because its calibration was not mapped."); continue; }
                if (PointKind(row) is not { } kind) continue;
                // DisplayOrder uses the same running count across all calibrations.
                var point = Add(New<CalibrationPlanPointFreeze>("calibration-point", key) with
                {
                    CalibrationRevisionId = calibration.RevisionId, DisplayOrder = calibrationPoints.Count,
                    Name = row.Text("name") ?? "", Kind = kind, Unit = row.Text("unit"), Nominal = row.Number("nominal"),
                    Minimum = row.Number("minimum"), Maximum = row.Number("maximum"), Comments = row.Text("comments"),
                    DecimalPrecision = row.Precision("precision"), LowerTolerance = row.Number("lowerTolerance"),
                    UpperTolerance = row.Number("upperTolerance"),
                });
                ReviewPointLimits(row, point.Minimum, point.Maximum);
                calibrationPoints[key] = point;
                var asFound = row.Number("asFound");
                var asLeft = row.Number("asLeft");
                // Attribute UUT results are pass/fail, not numeric. Preserve numeric values only as
                // explicit imported evidence; do not promote mixed input to one data type.
                if (kind == TestPointKind.Attribute && (asFound is not null || asLeft is not null))
                    row.Warn("MIXED_READING_REVIEW", "An attribute point contains numeric observations. Values and type are both retained; no pass/fail conversion or reevaluation was performed.");
                 // The reading shares the calibration point's source key. BuildStandards relies on
                 // this when it derives a reading's RevisionId from a point key.
                 var reading = New<Reading>("reading", key) with
                 {
                     CalibrationRevisionId = calibration.RevisionId,
                     CalibrationPlanPointRevisionId = point.RevisionId,
                     Sequence = point.DisplayOrder,
                     Unit = point.Unit, OriginalPrecision = point.DecimalPrecision, AsFoundValue = asFound,
                     AsLeftValue = asLeft,
                 // An attribute result is kept only for attribute points. Numeric values are kept
                 // for both kinds.
                 AttributeResult = kind == TestPointKind.Attribute ? row.Text("attributeResult") : null,
                 EvaluatedResult = "Imported — not reevaluated",
                 LimitedUseReason = row.Boolean("limitedUse") == true ? "Source marked limited use; original disposition needs review." : null
                 };
                 Add(reading);
            }
        }

        /// <summary>
        /// Links required standards to gage plan points, and standards used to historical readings.
        /// Both endpoints must be mapped, and the standard must itself be a mapped gage, referenced
        /// by its stable uuid.
        /// </summary>
        private void BuildStandards()
        {
            foreach (var (key, row) in source.Index("requiredStandards"))
            {
                if (row.Text("pointKey") is not { } p || !gagePoints.TryGetValue(p, out var point) || row.Text("standardKey") is not { } s || !gages.TryGetValue(s, out var gage))
                { row.Warn("REQUIRED_STANDARD_MISSING", "Required-standard relationship retained because one of its records was not mapped."); continue; }
                Add(New<TestPointRequiredStandard>("required-standard", key) with
                {
                    TestPointRevisionId = point.RevisionId, StandardGageUuid = gage.GageUuid,
                    RequirementNote = "Imported required reference; method suitability not reassessed.",
                });
            }
            foreach (var (key, row) in source.Index("standardsAtUse"))
            {
                if (row.Text("pointKey") is not { } p || !calibrationPoints.TryGetValue(p, out var point) || row.Text("standardKey") is not { } s || !gages.TryGetValue(s, out var gage))
                { row.Warn("USED_STANDARD_MISSING", "Historical standard relationship retained because one of its records was not mapped."); continue; }
                Add(New<ReadingStandardSnapshot>("used-standard", key) with
                {
                    ReadingRevisionId = Revision("reading", p), StandardGageUuid = gage.GageUuid,
                    HumanGageIdAtUse = gage.HumanGageId, TraceabilityIdentifierAtUse = row.Text("traceability"),
                    DueDateAtUse = row.Date("nextDue"), DueStateAtUse = "Imported; acceptability unverified. Display ID resolved from imported register.",
                });
            }
        }

        /// <summary>
        /// Each instruction's content comes from selected bytes when they are present; otherwise
        /// its source text is converted for display. A file reference is recorded for any source
        /// path. Instructions with no usable content are warned and skipped. Gage links need both
        /// ends mapped, and historical links are only warned.
        /// </summary>
        private void BuildProcedures()
        {
            foreach (var (key, row) in source.Index("procedures"))
            {
                var content = row.Text("text");
                var effective = row.Date("effectiveDate");
                var selected = selectedFiles.GetValueOrDefault(("procedures", key));
                var usedSelection = selected?.Bytes is not null;
                var documentReference = (int?)null;
                // The reference is recorded before the content checks, so even a skipped
                // instruction still shows its file reference for review.
                if (row.Text("path") is { Length: > 0 } instructionPath)
                {
                    var instructionNote = usedSelection
                        ? InstructionSelectionNotice(content)
                        : MissingFileNote(selected) + " The instruction stays in Import review until supported content is supplied.";
                    if (effective is null) instructionNote += " The source effective date is not recorded.";
                    documentReference = fileReferences.Count;
                    fileReferences.Add(new ImportFileReference(
                        key, SourceFilename(instructionPath), "Instruction · " + (row.Text("identity") ?? key) + " · " + row.Text("title"),
                        true, instructionNote, "procedures"));
                }
                // An instruction with neither source text nor selected bytes stays only in the
                // archive.
                if (content is null && !usedSelection)
                {
                    row.Warn("INSTRUCTION_REVIEW", "Instruction retained for review: supported content is absent. External document paths were not followed.");
                    continue;
                }
                if (!usedSelection)
                {
                    try
                    {
                        // Only source text is converted. Selected bytes are stored exactly as
                        // supplied.
                        content = ImportedInstructionText.Read(content!, out var changed);
                        if (changed) row.Warn("INSTRUCTION_RICH_TEXT", "Rich-text formatting simplified for display. The complete original source text is retained.");
                    }
                    catch (Exception exception) when (exception is InvalidDataException or System.Xml.XmlException or ArgumentException or InvalidOperationException or NotSupportedException or FormatException or IndexOutOfRangeException or System.Text.RegularExpressions.RegexMatchTimeoutException)
                    {
                        // Any listed conversion failure skips the instruction and keeps its raw
                        // text archived.
                        row.Warn("INSTRUCTION_REVIEW", "The rich-text instruction could not be converted without unsupported content. Its original text is retained for review.");
                        continue;
                    }
                }
                if (!usedSelection && documentReference is { } referencedDocument)
                {
                    // After a successful text conversion, the note is rewritten to say the text is
                    // displayed, replacing the earlier "stays in Import review" wording.
                    var existing = fileReferences[referencedDocument];
                    fileReferences[referencedDocument] = existing with
                    {
                        Note = MissingFileNote(selected) + " The source instruction is displayed as plain text; rich-text formatting may be simplified." +
                            (effective is null ? " The source effective date is not recorded." : ""),
                    };
                }
                if (effective is null) row.Warn("INSTRUCTION_DATE_UNKNOWN", "The instruction is available with its source effective date left blank. No date was inferred.");
                // The content is hashed and stored once per distinct hash. The procedure keeps
                // only the hash.
                var hash = EnsureImportedContent(usedSelection ? selected!.Bytes! : System.Text.Encoding.UTF8.GetBytes(content!));
                procedures[key] = Add(New<ProcedureRevision>("instruction", key) with
                {
                    ProcedureIdentity = row.Text("identity") ?? key,
                    RevisionCode = row.Text("revision") ?? "", Title = row.Text("title") ?? "", EffectiveDate = effective,
                    MediaType = usedSelection ? selected!.MimeType : "text/plain", FrozenContentSha256 = hash,
                });
                if (usedSelection) row.Warn("INSTRUCTION_SELECTED_CONTENT", InstructionSelectionNotice(content));
                else if (row.Text("path") is { Length: > 0 }) row.Warn("INSTRUCTION_FILE_MISSING", "An additional instruction document path exists; its bytes were not supplied or followed.");
            }
            foreach (var (key, row) in source.Index("gageInstructions"))
            {
                if (row.Text("gageKey") is not { } g || !gages.TryGetValue(g, out var gage) || row.Text("procedureKey") is not { } p || !procedures.TryGetValue(p, out var procedure))
                { row.Warn("INSTRUCTION_LINK_REVIEW", "Instruction link retained because an endpoint was not mapped."); continue; }
                Add(New<GageProcedureLink>("gage-instruction", key) with { GageRevisionId = gage.RevisionId, ProcedureRevisionId = procedure.RevisionId, Purpose = "Imported source link" });
            }
            // Every historical link only receives a warning. None of them becomes an operational
            // link.
            foreach (var row in source.Rows("calibrationInstructions"))
            {
                row.Warn("HISTORICAL_INSTRUCTION_REVIEW", "Historical instruction link retained. The available current instruction was not falsely frozen as the version used then.");
            }
        }

        private void BuildFiles()
        {
            foreach (var (key, row) in source.Index("files"))
            {
                // The filename is the last segment of the path, with backslashes treated as
                // separators. A blank result becomes a fixed placeholder.
                var filename = row.Text("path")?.Replace('\\', '/').Split('/').LastOrDefault();
                if (string.IsNullOrWhiteSpace(filename)) filename = "Missing source document";
                // A file whose calibration is not mapped is listed as non-operational. If copied
                // bytes were selected for it, the import stops instead of binding them.
                if (row.Text("calibrationKey") is not { } calibrationRef || !calibrations.TryGetValue(calibrationRef, out var calibration))
                {
                    fileReferences.Add(new ImportFileReference(key, filename, "Unmapped calibration", false, "Resolve its calibration first; the original file reference is retained.", "files"));
                    if (selectedFiles.ContainsKey(("files", key)))
                        throw new ImportValidationException("Resolve the attachment's calibration before binding its copied bytes.");
                    row.Warn("FILE_CALIBRATION_MISSING", "File reference retained because its calibration was not mapped.");
                    continue;
                }
                var selected = selectedFiles.GetValueOrDefault(("files", key));
                var usedSelection = selected?.Bytes is not null;
                var missingFileNote = usedSelection
                    ? "Selected copied bytes verified; the original source path remains archived."
                    : MissingFileNote(selected);
                // The label's Single holds because BuildCalibrations maps calibrations only for
                // gages present in gages.
                fileReferences.Add(new ImportFileReference(
                    key, filename, $"{gages.Values.Single(g => g.RevisionId == calibration.GageRevisionId).HumanGageId} · {calibration.PerformedOn:yyyy-MM-dd}",
                    true, missingFileNote, "files"));
                if (usedSelection) EnsureImportedContent(selected!.Bytes!);
                // Without selected bytes the attachment is marked missing and keeps the source
                // filename. With bytes it records their hash, length and selected filename.
                var attachment = Add(New<AttachmentRevision>("file", key) with
                {
                    MimeType = selected?.MimeType ?? "application/octet-stream",
                    Kind = "imported_reference",
                    Description = row.Text("description"),
                    ContentSha256 = usedSelection ? selected!.Proof.Sha256 : null,
                    ByteLength = usedSelection ? selected!.Proof.ByteLength : null,
                    OriginalFilename = usedSelection ? Path.GetFileName(selected!.Proof.RelativePath) : filename,
                    IsMissing = !usedSelection,
                    MissingReason = usedSelection ? null : missingFileNote,
                });
                Add(New<AttachmentLink>("calibration-file", key) with
                {
                    AttachmentRevisionId = attachment.RevisionId,
                    TargetEntityType = "CalibrationRevision",
                    TargetRevisionId = calibration.RevisionId,
                    Purpose = "calibration_evidence",
                });
                if (!usedSelection) row.Warn("DOCUMENT_BYTES_MISSING", "File reference is visible as missing. No source path, network share or URL was opened.");
            }
        }

        /// <summary>
        /// Scans existing content rows for the uppercase hex hash, so identical bytes from several
        /// attachments are stored once.
        /// </summary>
        private string EnsureImportedContent(byte[] bytes)
        {
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (!rows.Values.OfType<AttachmentContent>().Any(content => content.ContentSha256 == hash))
                Add(New<AttachmentContent>("copied-file-content", hash) with { ContentSha256 = hash, Bytes = bytes, ByteLength = bytes.Length });
            return hash;
        }

        private static string SourceFilename(string path) =>
            path.Replace('\\', '/').Split('/').LastOrDefault() is { Length: > 0 } name ? name : "Missing source document";

        /// <summary>
        /// The note reports the selection's proof state when one was made but produced no bytes.
        /// </summary>
        private static string MissingFileNote(SelectedImportFile? file) =>
            file is null ? "No copied file selected. Reference stays visibly missing."
                : "Selected file: " + file.Proof.State + ". Reference stays visibly missing.";

        private static string InstructionSelectionNotice(string? text) =>
            (text is not null ? "The selected document replaces the displayed source text; the original text remains in the source archive. " : "") +
            "These bytes were selected at import and are not verified as the historical version effective on the source date. Historical calibration links remain unfrozen.";

        /// <summary>
        /// Adds a primary photo attachment for each gage with a photo path. A photo of an unmapped
        /// gage is only listed, and selecting bytes for it stops the import.
        /// </summary>
        private void BuildPhotos()
        {
            foreach (var (key, row) in source.Index("gages"))
            {
                if (row.Text("photoPath") is not { Length: > 0 } photoPath) continue;
                var filename = SourceFilename(photoPath);
                var selected = selectedFiles.GetValueOrDefault(("gages", key));
                if (!gages.TryGetValue(key, out var gage))
                {
                    fileReferences.Add(new ImportFileReference(key, filename, "Unmapped gage · primary photo", false, "Resolve its gage first; the original photo reference stays archived.", "gages"));
                    if (selected is not null) throw new ImportValidationException("Resolve the photo's gage before binding its copied bytes.");
                    continue;
                }
                var usedSelection = selected?.Bytes is not null;
                var missingFileNote = usedSelection
                    ? "Selected image becomes the primary gage photo. Original source path stays archived; no historical photo date is asserted."
                    : MissingFileNote(selected);
                fileReferences.Add(new ImportFileReference(key, filename, gage.HumanGageId + " · Primary gage photo", true, missingFileNote, "gages"));
                var hash = usedSelection ? EnsureImportedContent(selected!.Bytes!) : null;
                var attachment = Add(New<AttachmentRevision>("gage-photo", key) with
                {
                    MimeType = usedSelection ? selected!.MimeType : "application/octet-stream",
                    Kind = "image", Description = "Imported primary gage photo",
                    ContentSha256 = hash,
                    ByteLength = usedSelection ? selected!.Proof.ByteLength : null,
                    OriginalFilename = usedSelection ? Path.GetFileName(selected!.Proof.RelativePath) : filename,
                    IsMissing = !usedSelection,
                    MissingReason = usedSelection ? null : missingFileNote,
                });
                Add(New<AttachmentLink>("gage-photo-link", key) with
                {
                    AttachmentRevisionId = attachment.RevisionId, TargetEntityType = "GageRevision",
                    TargetRevisionId = gage.RevisionId, Purpose = "gage_photo",
                });
                if (!usedSelection) row.Warn("PHOTO_BYTES_MISSING", missingFileNote);
            }
        }
    }
}
