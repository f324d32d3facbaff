using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.ForeignDb;
using AllaVia.Store;

namespace AllaVia.Importing;

public static class TrialImporter
{
    /// <summary>
    /// Part of the salt and of the stored MappingVersion. Changing it renews every RevisionId and
    /// makes earlier trials refuse replay.
    /// </summary>
    public const string MappingVersion = "private-trial-v6";

    public static ImportPlan Preview(string sourcePath, ImportProfile profile, DateTimeOffset importedAt, string? attachmentRoot = null, IReadOnlyList<ImportFileSelection>? files = null) =>
        new Mapper(sourcePath, profile, importedAt, attachmentRoot, files ?? []).Build();

    public static TrialImportResult CreateTrial(string sourcePath, ImportProfile profile, string targetPath, ActorSnapshot actor, DateTimeOffset importedAt) =>
        CreateReviewed(sourcePath, profile, targetPath, actor, Preview(sourcePath, profile, importedAt));

    /// <summary>
    /// Creates a trial, or replays an already-created trial only when the source,
    /// mapping, database entity set and target filename match exactly. Any
    /// different second attempt is refused without touching the store.
    /// </summary>
    public static TrialImportResult CreateReviewed(
        string sourcePath, ImportProfile profile, string targetPath, ActorSnapshot actor, ImportPlan plan, string? reviewId = null)
    {
        string target = ValidateDestination(sourcePath, targetPath);
        // The profile is hashed again and compared with the reviewed plan. A plan reviewed under a
        // different mapping cannot be imported.
        if (ImportSource.Hash(JsonSerializer.Serialize(profile)) != plan.ProfileSha256)
        {
            throw new InvalidDataException(
                "The mapping changed after review. Review it again before importing.");
        }
        ForeignDatabaseReader.VerifySourceUnchanged(sourcePath, plan.SourceProof);
        ImportFiles.Verify(plan.AttachmentRoot, plan.FileSelections, plan.FileProofs);
        // This digest becomes part of MappingVersion and is compared again after staging, so the
        // stored rows must equal the reviewed snapshot.
        string digest = SnapshotDigest(plan.Snapshot);
        string identity = "trial:" + profile.SourceLineage;
        ImportDescriptor descriptor = new(
            identity,
            MappingVersion + ":" + plan.ProfileSha256 + ":" + digest,
            plan.SourceProof.ToDictionary(p => p.Key, p => p.Value.Sha256),
            plan.ContentSha256,
            reviewId);
        TrialImportResult Result(ImportResult result) => new(
            target, result, plan.ContentSha256, plan.SourceCounts, plan.MappedCounts,
            plan.Issues.Count(i => i.RequiresReview));

        string? parent = Path.GetDirectoryName(target);
        Directory.CreateDirectory(parent!);
        // Same directory, so the final rename never becomes a cross-device copy.
        string stage = Path.Combine(parent!, ".trial-import-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        string scratch = Path.Combine(stage, "trial.gkdb");
        try
        {
            // A replay is attempted only when a reviewId is given. Without one, an existing target
            // fails DemandUnusedTarget below.
            if (File.Exists(target) && reviewId is not null)
            {
                // The receipt is read from a copy inside the stage, so the reader never opens the
                // existing target. The copy is deleted with the stage. FileShare.Read blocks
                // writers while the copy is made.
                DemandNoCompanions(target);
                string receipt = Path.Combine(stage, "receipt.gkdb");
                using (var original = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var copy = new FileStream(receipt, FileMode.CreateNew, FileAccess.Write))
                {
                    original.CopyTo(copy);
                }
                var receipted = StoreReader.ReadImportReceipt(receipt, reviewId);
                // MappingVersion holds the mapping version, the profile hash and the snapshot
                // digest, so any change to the mapped rows refuses the replay. Source hashes are
                // sorted by key first because dictionary order is not part of equality.
                if (receipted is (var existing, var result) &&
                    existing.SourceSystem == descriptor.SourceSystem &&
                    existing.MappingVersion == descriptor.MappingVersion &&
                    existing.ContentSha256 == descriptor.ContentSha256 &&
                    existing.SourceSha256.OrderBy(p => p.Key)
                        .SequenceEqual(descriptor.SourceSha256.OrderBy(p => p.Key)))
                {
                    return Result(result);
                }
                // A receipt that is absent or different is refused without writing anything. The
                // target path was already fixed by the caller, so this also covers "same import,
                // different filename".
                throw new IOException(
                    "This target belongs to another import or database. Choose a new filename; nothing was replaced.");
            }

            DemandUnusedTarget(target);
            ImportResult imported;
            using (var writer = StoreWriter.Create(scratch, actor))
            {
                imported = writer.Import(plan.Snapshot, descriptor, actor);
            }
            // Verification reads a separate copy made after the writer was disposed, so it sees
            // only what reached disk. That same copy becomes the target.
            string verified = Path.Combine(stage, "verified.gkdb");
            File.Copy(scratch, verified);
            if (SnapshotDigest(StoreReader.ReadSnapshot(verified, strict: true)) !=
                digest)
            {
                throw new InvalidDataException(
                    "The staged trial failed full mapped-record verification.");
            }
            // The source and attachments are checked again just before the move. A change while
            // the trial was being written aborts the import, and the finally block removes the
            // stage.
            ForeignDatabaseReader.VerifySourceUnchanged(sourcePath, plan.SourceProof);
            ImportFiles.Verify(plan.AttachmentRoot, plan.FileSelections, plan.FileProofs);
            DemandUnusedTarget(target);
            // File.Move without overwrite throws if the target appeared after the last check, so
            // an existing store is never replaced. The file moved is the copy that passed
            // verification, not the file the writer produced.
            File.Move(verified, target);
            return Result(imported);
        }
        finally
        {
            // Cleanup deletes only a directory that sits in the target's parent and carries the
            // stage prefix. A stage path that resolved anywhere else is left alone rather than
            // deleted recursively.
            string? stageParent = Path.GetDirectoryName(Path.GetFullPath(stage));
            if (stageParent == parent &&
                Path.GetFileName(stage).StartsWith(".trial-import-", StringComparison.Ordinal))
            {
                // Cleanup failures are only reported. An exception from the try block still
                // propagates, and a successful result is still returned.
                try
                {
                    if (Directory.Exists(stage))
                    {
                        Directory.Delete(stage, recursive: true);
                    }
                }
                catch (IOException)
                {
                    Console.Error.WriteLine(
                        "Import staging cleanup deferred; the import outcome is unchanged.");
                }
                catch (UnauthorizedAccessException)
                {
                    Console.Error.WriteLine(
                        "Import staging cleanup deferred; the import outcome is unchanged.");
                }
            }
        }
    }

    /// <summary>
    /// The target must end in .gkdb, case-insensitively, and must not share the source file's
    /// directory. The directory comparison also ignores case.
    /// </summary>
    public static string ValidateDestination(string sourcePath, string targetPath)
    {
        string target = StorePathGuard.DemandLocal(targetPath);
        bool sameDirectory = string.Equals(
            Path.GetDirectoryName(target),
            Path.GetDirectoryName(Path.GetFullPath(sourcePath)),
            StringComparison.OrdinalIgnoreCase);
        if (!target.EndsWith(".gkdb", StringComparison.OrdinalIgnoreCase) || sameDirectory)
        {
            throw new ArgumentException(
                "Choose a new local .gkdb outside the source directory. " +
                "Existing stores are never replaced.");
        }
        return target;
    }

    private static void DemandUnusedTarget(string target)
    {
        StorePathGuard.DemandLocal(target);
        if (File.Exists(target) || Directory.Exists(target))
        {
            throw new ArgumentException(
                "The destination already exists. Choose a new filename.");
        }
        DemandNoCompanions(target);
    }

    /// <summary>
    /// SQLite pairs -wal, -shm and -journal files with a database of the same name. Leftovers could
    /// attach to the new trial or show that another connection owns the name.
    /// </summary>
    private static void DemandNoCompanions(string target)
    {
        if ((new[] { "-wal", "-shm", "-journal" }).Any(suffix =>
            File.Exists(target + suffix) || Directory.Exists(target + suffix)))
        {
            throw new IOException(
                "The destination has SQLite companion files. " +
                "Close that database and choose a different, unused filename.");
        }
    }

    /// <summary>
    /// Tables are hashed in ordinal property-name order and rows in ordinal RevisionId order, so
    /// the digest ignores reflection and insertion order. Each row is serialized with its runtime
    /// type, so derived-type properties are included. An empty table still contributes its "Name:"
    /// prefix.
    /// </summary>
    public static string SnapshotDigest(RegisterSnapshot snapshot)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        bool first = true;
        foreach (var table in typeof(RegisterSnapshot).GetProperties().OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            if (!first)
            {
                hash.AppendData("\n"u8);
            }
            first = false;
            hash.AppendData(Encoding.UTF8.GetBytes(table.Name + ":"));
            bool firstRow = true;
            foreach (RegisterRow row in ((System.Collections.IEnumerable)table.GetValue(snapshot)!)
                .Cast<RegisterRow>().OrderBy(r => r.RevisionId, StringComparer.Ordinal))
            {
                if (!firstRow)
                {
                    hash.AppendData("\n"u8);
                }
                firstRow = false;
                hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(row, row.GetType()));
            }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private sealed class Mapper
    {
        private readonly ImportProfile profile;
        private readonly ImportSource source;
        private readonly DateTimeOffset importedAt;
        private readonly DateOnly observedOn;
        private readonly string profileHash;
        private readonly string salt;
        private readonly string? attachmentRoot;
        private readonly IReadOnlyList<ImportFileSelection> fileSelections;
        private readonly Dictionary<(string Area, string Key), SelectedImportFile> selectedFiles;
        private readonly Dictionary<string, RegisterRow> rows = new(StringComparer.Ordinal);
        private readonly Dictionary<string, GageRevision> gages = new(StringComparer.Ordinal);
        private readonly Dictionary<string, CalibrationRevision> calibrations = new(StringComparer.Ordinal);
        private readonly Dictionary<string, CalibrationPlanPointFreeze> calibrationPoints = new(StringComparer.Ordinal);
        private readonly Dictionary<string, TestPointRevision> gagePoints = new(StringComparer.Ordinal);
        private readonly Dictionary<string, ProcedureRevision> procedures = new(StringComparer.Ordinal);
        private readonly List<ImportFileReference> fileReferences = [];

        internal Mapper(
            string path,
            ImportProfile profile,
            DateTimeOffset importedAt,
            string? attachmentRoot,
            IReadOnlyList<ImportFileSelection> fileSelections)
        {
            this.profile = profile;
            this.importedAt = importedAt;
            source = new ImportSource(path, profile);
            this.attachmentRoot = attachmentRoot;
            this.fileSelections = fileSelections;
            var fileKeys = source.Index("files").Keys.Select(key => ("files", key))
                .Concat(source.Index("procedures")
                    .Where(pair => pair.Value.Text("path") is { Length: > 0 })
                    .Select(pair => ("procedures", pair.Key)))
                .Concat(source.Index("gages")
                    .Where(pair => pair.Value.Text("photoPath") is { Length: > 0 })
                    .Select(pair => ("gages", pair.Key)))
                .ToHashSet();
            // A null selection, or one naming a row that has no file, photo or instruction path,
            // rejects the whole preview.
            if (fileSelections.Any(file => file is null || !fileKeys.Contains((file.SourceArea, file.SourceKey))))
            {
                throw new ArgumentException(
                    "A selected attachment does not belong to the source file references.");
            }
            selectedFiles = ImportFiles.Read(attachmentRoot, fileSelections);
            // The observation date is the calendar date of the import instant in the shop's zone.
            // An import at 02:00 UTC in a zone five hours behind lands on the previous local day.
            // An unknown zone id throws here, before any mapping.
            observedOn = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(importedAt,
                TimeZoneInfo.FindSystemTimeZoneById(profile.ShopTimeZoneId)).DateTime);
            profileHash = ImportSource.Hash(JsonSerializer.Serialize(profile));
            // The salt ties every RevisionId to the mapping version, the profile and the exact
            // source hashes. Sources are sorted by key so dictionary order cannot change it.
            // Changing any of these gives new revision ids, while EntityIds stay stable.
            salt = ImportSource.Hash(MappingVersion + "|" + profileHash + "|" +
                string.Join("|", source.Data.Source.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => p.Key + ":" + p.Value.Sha256)));
            // Selected attachment proofs join the salt only when at least one file is selected, so
            // a plan with no files keeps the plain source salt.
            if (selectedFiles.Count > 0)
            {
                salt = ImportSource.Hash(salt + "|" + JsonSerializer.Serialize(
                    ImportFiles.OrderProofs(selectedFiles.Values.Select(file => file.Proof))));
            }
        }

        /// <summary>
        /// Withholds use when any non-check calibration on a gage's latest non-check date is Fail.
        /// One Fail among several same-date results is enough because same-date order is unknown.
        /// Gages with no such history, or already retired, are unchanged.
        /// </summary>
        private void ApplyImportedFailureRestrictions()
        {
            var historyByGage = calibrations.Values
                .Where(cal => !VerificationChecks.IsCheck(cal.WorkType))
                .ToLookup(cal => cal.GageRevisionId);
            foreach (var (key, g) in gages)
            {
                var history = historyByGage[g.RevisionId].ToArray();
                if (history.Length == 0)
                {
                    continue;
                }
                DateOnly latestDate = history.Max(item => item.PerformedOn);
                if (!history.Where(cal => cal.PerformedOn == latestDate).ToArray()
                    .Any(cal => cal.Outcome == "Fail"))
                {
                    continue;
                }

                var previous = rows.GetValueOrDefault(Revision("gage-status", key)) as StatusEvent;
                var priorStatus = previous is null
                    ? null
                    : (StatusDefinitionRevision)rows[previous.StatusDefinitionRevisionId];
                if (GageRetirement.IsRetired(g, priorStatus, observedOn))
                {
                    continue;
                }

                // The prior status name is kept as a text field before the status event is
                // overwritten, so the observed status stays visible.
                if (priorStatus is not null)
                {
                    TextField(g, key, "Status observed in source copy", priorStatus.Name);
                }
                // The hold definition has a fixed family and key, so Add creates it once and every
                // restricted gage shares it.
                var restricted = Add(New<StatusDefinitionRevision>("import-hold-definition", "full-failure") with
                {
                    Name = "Out of Tolerance",
                    Color = "#b63c36",
                    ParticipatesInDueList = false
                });
                var status = (previous ?? New<StatusEvent>("gage-status", key)) with
                {
                    GageRevisionId = g.RevisionId,
                    StatusDefinitionRevisionId = restricted.RevisionId,
                    EffectiveOn = observedOn,
                    Reason = "Import-time safety restriction: the latest verified " +
                        "non-check calibration date includes Fail. Original source " +
                        "status, dates and results remain archived; no historical " +
                        "hold or release time was inferred."
                };
                // Direct assignment replaces any row already held under this revision id. Add
                // would keep the first row and drop the restriction.
                rows[status.RevisionId] = status;
                source.Issues.Add(new ImportIssue(
                    "IMPORTED_FAILURE_REVIEW",
                    "gages",
                    key,
                    "Use is withheld as Out of Tolerance because the latest " +
                    "verified non-check calibration date includes Fail. Review " +
                    "return to service separately. Source status and dates are " +
                    "retained; the restriction begins at import. The historical " +
                    "start time is unknown. Same-date Pass/Fail does not " +
                    "establish order.",
                    true));
            }
        }
        /// <summary>
        /// Checks that each selected area has exactly one source_record archive row per input row.
        /// The archived JSON must hold as many properties as the input row has cells. Any mismatch
        /// aborts the preview.
        /// </summary>
        private IReadOnlyList<ImportAreaCoverage> Coverage()
        {
            var unmapped = rows.Values.OfType<UnmappedLeftover>()
                .Where(row => row.SourceFieldName == "source_record")
                .ToLookup(row => row.SourceEntityType);
            var areas = new List<ImportAreaCoverage>();
            foreach (var (area, binding) in profile.Tables.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                var input = source.Index(area);
                long inputCells = input.Values.Sum(row => row.Raw.Cells.Count);
                var leftovers = unmapped[area].ToArray();
                long archivedCells = 0;
                foreach (var leftover in leftovers)
                {
                    using var document = JsonDocument.Parse(leftover.RawValue);
                    archivedCells += document.RootElement.EnumerateObject().LongCount();
                }
                if (leftovers.Length != input.Count || archivedCells != inputCells)
                {
                    throw new InvalidDataException(
                        "Source archive coverage does not match the selected rows and cells. " +
                        "No import was created.");
                }
                string? family = area switch
                {
                    "gages" => "gage", "statuses" => "status", "calibrations" => "calibration",
                    "gagePoints" => "gage-point", "calibrationPoints" => "calibration-point",
                    "requiredStandards" => "required-standard",
                    "standardsAtUse" => "used-standard",
                    "procedures" => "instruction", "gageInstructions" => "gage-instruction",
                    "files" => "file", _ => null
                };
                // A row counts as operational when a row of the area's family exists under the
                // same revision id. Areas without a family, such as results and
                // calibrationInstructions, always report zero.
                int operational = family is null ? 0 : input.Keys.Count(key =>
                    rows.ContainsKey(Revision(family, key)));
                // Counts distinct source keys with at least one issue, not issues. An issue filed
                // under "gages" for a gage key also counts here.
                int warnings = source.Issues.Where(issue =>
                        issue.Area == area && input.ContainsKey(issue.SourceKey))
                    .Select(issue => issue.SourceKey).Distinct(StringComparer.Ordinal).Count();
                // Single throws unless the inspection lists the bound table exactly once.
                // Empty-text cells are subtracted from the typed total, so they are reported only
                // in their own column.
                var columns = source.Data.Inspection.Tables
                    .Single(table => table.Name == binding.Table).Coverage
                    .Select(column => new ImportColumnCoverage(
                        column.Name,
                        binding.Fields
                            .Where(field => field.Value == column.Name)
                            .Select(field => field.Key)
                            .Order(StringComparer.Ordinal)
                            .ToArray(),
                        column.Null,
                        column.EmptyText,
                        column.Integer + column.Real + column.Text + column.Blob - column.EmptyText))
                    .ToArray();
                string note = area switch
                {
                    "results" => "Source lookup rows; labels may supply linked calibration conditions, not standalone operational records or final outcomes.",
                    "calibrationInstructions" => "Historical links stay archived. A current instruction is not proof of the version used for an earlier calibration.",
                    "files" => "An operational attachment may still be a missing-file reference. Check the separate byte-binding review.",
                    "procedures" => "Supported content becomes an instruction; missing source dates remain blank. Rich-text formatting may be simplified. External files and historical versions are not inferred.",
                    _ => "Operational row counts do not prove every bound field converted. Review notices and archive-only columns; all selected cells remain in the source archive."
                };
                areas.Add(new ImportAreaCoverage(area, input.Count, inputCells, leftovers.Length,
                    archivedCells, operational, input.Count - operational, warnings, note, columns));
            }
            return areas;
        }
        internal ImportPlan Build()
        {
            Add(New<ShopRevision>("shop", "main") with
            {
                DisplayName = profile.DisplayName,
                TimeZoneId = profile.ShopTimeZoneId,
                LicensedToDisplayName = null,
                DueListHorizonDays = 30,
                IncludePastDue = true
            });

            // Raw source data is preserved before any assumption is made.
            var gageRows = source.Index("gages");
            var resultRows = source.Index("results");
            // Every row of every selected table is archived twice, raw and as review fields,
            // before any mapping decision. Rows that are skipped later still have full archive
            // coverage, which Coverage() requires.
            foreach (string table in profile.Tables.Keys)
            {
                foreach (var row in source.Index(table).Values)
                {
                    Add(New<UnmappedLeftover>("source-" + table, row.Key) with
                    {
                        SourceEntityType = table,
                        SourceExternalKey = row.Key,
                        SourceFieldName = "source_record",
                        RawValueKind = "typed_sqlite_row_json",
                        RawValue = row.RawJson()
                    });
                    // Indexing a bound column that the source row lacks throws, so every profile
                    // field must exist in the source table.
                    var display = profile.Tables[table].Fields.ToDictionary(f => f.Key,
                        f => row.Raw.Cells[f.Value]);
                    string? gageKey = row.Text("gageKey");
                    if (gageKey is not null && gageRows.TryGetValue(gageKey, out var linkedGage))
                    {
                        display["gageIdInThisCopy"] = new ForeignCell("text", linkedGage.Text("id"));
                    }
                    string? resultKey = row.Text("resultKey");
                    if (resultKey is not null && resultRows.TryGetValue(resultKey, out var linkedResult))
                    {
                        display["asFoundCondition"] = new ForeignCell(
                            "text", linkedResult.Text("name"));
                    }
                    // This call raises INTERVAL_UNIT_REVIEW once per archived row with an unmapped
                    // unit. BuildGages calls IntervalUnit with warn false so the warning is not
                    // repeated.
                    var unitMeaning = IntervalUnit(row);
                    if (unitMeaning is not null)
                    {
                        display["intervalUnitMeaning"] = new ForeignCell("text", unitMeaning);
                    }
                    if (row.Text("pointKind") is string pointCode &&
                        profile.PointKinds.GetValueOrDefault(pointCode) is ("Variable" or "Attribute") and var pointMeaning)
                    {
                        display["pointKindMeaning"] = new ForeignCell("text", pointMeaning);
                    }
                    if (row.Text("outcome") is string outcomeCode &&
                        profile.Outcomes.GetValueOrDefault(outcomeCode) is ("Pass" or "Fail") and var outcomeMeaning)
                    {
                        display["outcomeMeaning"] = new ForeignCell("text", outcomeMeaning);
                    }
                    Add(New<UnmappedLeftover>("display-" + table, row.Key) with
                    {
                        SourceEntityType = table,
                        SourceExternalKey = row.Key,
                        SourceFieldName = "review_fields",
                        RawValueKind = "typed_review_fields_json",
                        RawValue = JsonSerializer.Serialize(display)
                    });
                }
            }

            // Order matters. Calibrations need mapped gages; the failure restriction needs both;
            // points need gages and calibrations; standards need points; instructions and photos
            // need gages; files need calibrations.
            BuildGages();
            BuildCalibrations();
            ApplyImportedFailureRestrictions();
            BuildPoints();
            BuildStandards();
            BuildProcedures();
            BuildFiles();
            BuildPhotos();
            source.Issues.Add(new ImportIssue("TRIAL_MAPPING", "import", "",
                "Trial mapping only. Review source warnings before relying on this as an operational register.", true));
            source.Issues.Add(new ImportIssue("ORIGINAL_ATTRIBUTION", "import", "",
                "Import recorder/time describe this transfer, not an authenticated historical recorder or approval.", true));
            source.Issues.Add(new ImportIssue("UNSELECTED_CONTENT", "import", "",
                "Only profile-selected business tables were transferred. Unselected content and access settings were not imported. Instruction content remains private, not a redistributable product asset.", true));
            // Warning ids come from each issue's position, so every issue must be added before
            // this loop. Reordering how issues are raised renumbers the warning rows.
            foreach (var (issue, index) in source.Issues.Select((issue, index) => (issue, index)))
            {
                Add(New<ImportWarning>("warning", index.ToString(CultureInfo.InvariantCulture)) with
                {
                    Code = issue.Code,
                    Message = issue.Message,
                    AffectedEntityType = issue.Area,
                    AffectedExternalKey = issue.SourceKey
                });
            }

            // Each snapshot property receives only rows whose exact runtime type is its element
            // type, sorted by RevisionId ordinally, so the snapshot does not depend on dictionary
            // insertion order.
            var snapshot = new RegisterSnapshot();
            foreach (var property in typeof(RegisterSnapshot).GetProperties())
            {
                Type type = property.PropertyType.GenericTypeArguments.Single();
                var typed = rows.Values.Where(r => r.GetType() == type).OrderBy(r => r.RevisionId, StringComparer.Ordinal).ToArray();
                var array = Array.CreateInstance(type, typed.Length);
                for (int i = 0; i < typed.Length; i++)
                {
                    array.SetValue(typed[i], i);
                }
                property.SetValue(snapshot, array);
            }
            return new ImportPlan(profile, snapshot, source.Issues.AsReadOnly(),
                profile.Tables.ToDictionary(p => p.Key, p => source.Data.Tables[p.Value.Table].Count),
                rows.Values.GroupBy(r => r.GetType().Name).ToDictionary(g => g.Key, g => g.Count()),
                source.Data.Source, profileHash, salt)
            {
                // These run after all issues exist. Coverage throws, and no plan is returned, if
                // the archive does not account for every selected row and cell.
                CodeValues = CodeValues(),
                Coverage = Coverage(),
                AttachmentRoot = attachmentRoot,
                FileSelections = fileSelections,
                FileProofs = selectedFiles.Values.Select(file => file.Proof).ToArray(),
                FileReferences = fileReferences
            };
        }

        private IReadOnlyList<ImportCodeValue> CodeValues() => new[]
        {
            ("PointKinds", "gagePoints", "pointKind"), ("PointKinds", "calibrationPoints", "pointKind"),
            ("StatusMeanings", "statuses", "name"), ("Outcomes", "calibrations", "outcome"),
            ("IntervalUnits", "gages", "intervalUnit"), ("IntervalUnits", "calibrations", "intervalUnit")
        }.SelectMany(use => source.Rows(use.Item2).Select(row => (map: use.Item1, value: row.Text(use.Item3))))
            .Where(value => !string.IsNullOrWhiteSpace(value.value))
            .Select(value => (map: value.map, value: value.value!))
            .GroupBy(value => value.map)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .SelectMany(group => group.GroupBy(value => value.value, StringComparer.Ordinal)
                .OrderBy(value => value.Key, StringComparer.Ordinal)
                .Select(value => new ImportCodeValue(
                    group.Key, value.Key, value.Count(),
                    ImportCodeReview.Values(profile, group.Key)
                        .GetValueOrDefault(value.Key))))
            .ToArray();

        private void BuildGages()
        {
            var statuses = source.Index("statuses");
            var meanings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, row) in statuses)
            {
                string name = row.Text("name") ?? "";
                string? meaning = profile.StatusMeanings.GetValueOrDefault(name);
                if (meaning is null)
                {
                    row.Warn("STATUS_MEANING", "The status label is preserved; its operational meaning needs review.");
                }
                bool? includeInDue = row.Boolean("includeInDue");
                if (meaning is not null && includeInDue is null)
                {
                    row.Warn("STATUS_DUE_REVIEW",
                        "The status meaning is mapped, but its due-list participation is unverified. It is not enabled for due work.");
                }
                // A status joins the due list only when its meaning is mapped and includeInDue is
                // exactly true. An unmapped label becomes "unverified_import".
                meanings[key] = Add(New<StatusDefinitionRevision>("status", key) with
                {
                    Name = name,
                    Meaning = meaning ?? "unverified_import",
                    Color = "#718277",
                    ParticipatesInDueList = meaning is not null && includeInDue == true
                }).RevisionId;
            }

            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (key, row) in source.Index("gages"))
            {
                string? id = row.Text("id");
                // A missing ID skips only this gage. Its calibrations, points and photo then fall
                // into their own review warnings.
                if (string.IsNullOrWhiteSpace(id))
                {
                    row.Warn("GAGE_ID_MISSING", "Gage not imported because its ID is missing. The source row is kept for review.");
                    continue;
                }
                // Duplicate IDs abort the whole preview. The comparison is exact and ordinal, so
                // "A1" and "A1 " are not duplicates.
                if (!ids.Add(id))
                {
                    throw new InvalidDataException("Duplicate physical gage IDs require review; no renaming was performed.");
                }
                var template = Add(New<TemplateRevision>("gage-template", key) with
                {
                    Name = id + " — imported measurement plan"
                });
                var gage = New<GageRevision>("gage", key) with
                {
                    GageUuid = GageUuid(key),
                    HumanGageId = id,
                    Description = row.Text("description") ?? "",
                    Notes = row.Text("notes"),
                    SerialNumber = row.Text("serial"),
                    AssetNumber = row.Text("asset"),
                    Model = row.Text("model"),
                    MeasurementUnit = row.Text("unit"),
                    TypePickListItemRevisionId = Term("kind", row.Text("type")),
                    ManufacturerOrganizationRevisionId = Organization("manufacturer", row.Text("manufacturer")),
                    OwnerOrganizationRevisionId = Organization("unclassified_owner", row.Text("owner")),
                    OwnershipKind = "",
                    HomePlaceRevisionId = Place("storage", row.Text("storage")),
                    DefaultProviderOrganizationRevisionId = Organization("provider", row.Text("nextProvider")),
                    EstimatedCalibrationHours = row.Number("estimatedHours"),
                    EstimatedCalibrationCost = row.Number("estimatedCost"),
                    IsReferenceStandard = row.Boolean("referenceStandard") == true,
                    TraceabilityIdentifier = row.Text("traceability"),
                    Resolution = row.Number("resolution"),
                    ServiceDate = row.Date("serviceDate"),
                    RetirementDate = row.Date("retirementDate"),
                    TemplateRevisionId = template.RevisionId
                };
                var gageRevision = Add(gage);
                gages[key] = gageRevision;
                Add(New<GageDetailRevision>("gage-detail", key) with
                {
                    GageRevisionId = gageRevision.RevisionId,
                    DrawingNumber = row.Text("drawing"),
                    DrawingDate = row.Date("drawingDate"),
                    ChangeLevel = row.Text("changeLevel"),
                    PurchaseDate = row.Date("purchaseDate"),
                    PurchaseCost = row.Number("purchaseCost")
                });

                if (row.Text("statusKey") is string statusKey)
                {
                    if (meanings.TryGetValue(statusKey, out string? statusRevision))
                    {
                        Add(New<StatusEvent>("gage-status", key) with
                        {
                            GageRevisionId = gageRevision.RevisionId,
                            StatusDefinitionRevisionId = statusRevision,
                            EffectiveOn = observedOn,
                            Reason = "Status observed in source copy at import; original transition date not asserted."
                        });
                    }
                    else
                    {
                        row.Warn("STATUS_REFERENCE", "The source status reference could not be matched. No source status was imported.");
                    }
                }
                if (row.Text("assignment") is string assignment && assignment.Length > 0)
                {
                    Add(New<AssignmentEvent>("assignment", key) with
                    {
                        GageRevisionId = gageRevision.RevisionId,
                        EffectiveOn = observedOn,
                        AssigneePlaceRevisionId = Place("unclassified_assignment", assignment),
                        RawSourceText = assignment,
                        SourceKind = "imported_unclassified",
                        Reason = "Source assignment label preserved without identifying it as a person or physical location."
                    });
                }

                var nextDue = row.Date("nextDue");
                // No posted due date yields NoDueDate; a posted date becomes a manual schedule
                // plus a PostedDueDate fact. The source interval is never used to compute a date.
                var schedule = Add(New<ScheduleRevision>("schedule", key) with
                {
                    GageRevisionId = gageRevision.RevisionId,
                    Meaning = nextDue is null ? ScheduleMeaning.NoDueDate : ScheduleMeaning.Manual,
                    ScheduleKind = nextDue is null ? null : "manual",
                    ManualDueDate = nextDue,
                    ManualDueReason = nextDue is null ? null : "Posted due date imported unchanged. Interval semantics require review."
                });
                if (nextDue is not null)
                {
                    Add(New<PostedDueDate>("posted-due", key) with
                    {
                        GageRevisionId = gageRevision.RevisionId,
                        ScheduleRevisionId = schedule.RevisionId,
                        LocalDueDate = nextDue.Value,
                        Provenance = "imported_posted_fact",
                        PostedOn = observedOn,
                        SourceNote = "Observed in imported copy; no original posting time or interval calculation asserted."
                    });
                }

                if (!string.IsNullOrEmpty(row.Text("interval")) || !string.IsNullOrEmpty(row.Text("intervalUnit")))
                {
                    row.Warn("SCHEDULE_REVIEW",
                        "Posted due date retained. Decoded interval labels do not establish recurrence, rounding or skip rules. Review the schedule before completing new calibration work.");
                }
                TextField(gageRevision, key, "Interval amount (source; not activated)", row.Text("interval"));
                // Without a warning, since archiving already raised it. An unmapped unit falls
                // back to the raw source code.
                TextField(gageRevision, key, "Interval unit (source; not activated)", IntervalUnit(row, false) ?? row.Text("intervalUnit"));
                TextField(gageRevision, key, "Last calibration date (source register)", row.Text("lastCalibration"));
                if (row.Date("lastCalibration") is DateOnly lastCalibration &&
                    nextDue is { } dueDate && dueDate < lastCalibration)
                {
                    row.Warn("DUE_DATE_REVIEW",
                        "Posted due date precedes the source register's last calibration date. Both are retained unchanged; no sentinel-date interpretation was imposed.");
                }
                TextField(gageRevision, key, "Operating range (source)", row.Text("range"));
                TextField(gageRevision, key, "Resolution (source)", row.Text("resolution"));
                TextField(gageRevision, key, "Accuracy / upper tolerance (source)", row.Text("upperTolerance"));
                TextField(gageRevision, key, "Accuracy / lower tolerance (source)", row.Text("lowerTolerance"));
                TextField(gageRevision, key, "Additional shop field (source)", row.Text("custom"));
            }
        }

        private void BuildCalibrations()
        {
            var results = source.Index("results");
            var calRows = source.Index("calibrations");
            foreach (var (key, row) in calRows)
            {
                string? gageKey = row.Text("gageKey");
                if (gageKey is null || !gages.TryGetValue(gageKey, out var gage))
                {
                    row.Warn("CALIBRATION_GAGE_MISSING", "Calibration retained for review because its gage was not mapped.");
                    continue;
                }
                DateTime? performedAt = row.LocalDateTime("performedAt");
                if (performedAt is null)
                {
                    row.Warn("CALIBRATION_DATE_MISSING", "Calibration kept for review because its work date is missing or invalid.");
                    continue;
                }
                string? outcomeCode = row.Text("outcome");
                string? outcome = outcomeCode is null ? null : profile.Outcomes.GetValueOrDefault(outcomeCode);
                // Only Pass or Fail with completed exactly true is imported as a completed
                // calibration. Unknown codes, null and false all stay in review.
                if (outcome is not ("Pass" or "Fail") || row.Boolean("completed") != true)
                {
                    row.Warn("CALIBRATION_RESULT_REVIEW",
                        "This record is available in Import review. Its final result " +
                        "or completion could not be verified, so it was not imported " +
                        "as a completed calibration.");
                    continue;
                }
                string asFound = row.Text("asFoundCondition") ?? "";
                string? resultKey = row.Text("resultKey");
                // A matched result row's name replaces the text condition. A matched row with no
                // name keeps the text.
                if (resultKey is not null && results.TryGetValue(resultKey, out var cond))
                {
                    asFound = cond.Text("name") ?? asFound;
                }
                DateOnly? due = row.Date("nextDue");
                if (due is not null && due.Value < DateOnly.FromDateTime(performedAt.Value))
                {
                    row.Warn("DUE_DATE_REVIEW",
                        "Historical due date precedes the performed date. It remains unchanged and was not interpreted as a blank, sentinel or new overdue task.");
                }
                var cal = Add(New<CalibrationRevision>("calibration", key) with
                {
                    GageRevisionId = gage.RevisionId,
                    State = CalibrationState.Completed,
                    PerformedOn = DateOnly.FromDateTime(performedAt.Value),
                    RecordedAtUtc = importedAt,
                    TechnicianPersonRevisionId = Person(row.Text("performer")),
                    DepartmentPickListItemRevisionId = Term("department", row.Text("department")),
                    WorkType = row.Text("workType") ?? "",
                    AsFoundCondition = asFound,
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
                    DueDateAtCompletion = due,
                    ScheduleMeaningAtCompletion = due is null ? ScheduleMeaning.NoDueDate : ScheduleMeaning.Manual,
                    DueInputsSnapshot = "Imported recorded due date, not recomputed. See original source record in Import review."
                });
                calibrations[key] = cal;
                Add(New<CalibrationDetailRevision>("calibration-detail", key) with
                {
                    CalibrationRevisionId = cal.RevisionId,
                    PerformedLocalTime = row.Text("performedAt")!.Length > 10 ? performedAt.Value.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) : null,
                    ShopTimeZoneId = profile.ShopTimeZoneId,
                    EstimatedHours = row.Number("estimatedHours"),
                    EstimatedCost = row.Number("estimatedCost"),
                    RequestSha256 = ImportSource.Hash(row.RawJson()),
                    RevisionReason = "Imported history. Original adjustment/approval/recorder facts were not invented."
                });
            }
            // Rows without a gageKey are excluded here. A mapped gage with any calibration left in
            // review gets one partial-history issue.
            foreach (var group in calRows.Values.Where(row => row.Text("gageKey") is not null).GroupBy(row => row.Text("gageKey")!))
            {
                if (gages.ContainsKey(group.Key) && group.Any(row => !calibrations.ContainsKey(row.Key)))
                {
                    source.Issues.Add(new ImportIssue("CALIBRATION_HISTORY_PARTIAL", "gages", group.Key,
                        "Some source calibrations remain in Import review. The operational history and its latest completed date are only the verified subset; the source register's last date is retained separately, not proof of a passing calibration.", true));
                }
            }
            // Check work types are excluded, matching the failure restriction. A source date with
            // no imported history also raises the warning.
            var lastPerformed = calibrations.Values
                .Where(cal => !VerificationChecks.IsCheck(cal.WorkType))
                .GroupBy(cal => cal.GageRevisionId)
                .ToDictionary(group => group.Key, group => group.Max(cal => cal.PerformedOn));
            foreach (var (key, row) in source.Index("gages"))
            {
                if (!gages.TryGetValue(key, out var gage))
                {
                    continue;
                }
                DateOnly? sourceLast = row.Date("lastCalibration");
                if (sourceLast is not null &&
                    (!lastPerformed.TryGetValue(gage.RevisionId, out var actual) || sourceLast.Value != actual))
                {
                    row.Warn("LAST_CALIBRATION_DATE_REVIEW",
                        "The source register's last calibration date differs from the verified imported history. Both are kept separately for review; neither date was changed to make them match.");
                }
            }
        }

        /// <summary>
        /// An empty code returns null without a warning. An unmapped code returns null and warns
        /// only when asked.
        /// </summary>
        private string? IntervalUnit(SourceRow row, bool warn = true)
        {
            string? unit = row.Text("intervalUnit");
            if (string.IsNullOrEmpty(unit))
            {
                return null;
            }
            string? meaning = profile.IntervalUnits.GetValueOrDefault(unit);
            if (meaning is null && warn)
            {
                row.Warn("INTERVAL_UNIT_REVIEW",
                    "Interval unit is unverified. The original code and amount remain separate; no no-schedule meaning or recurrence was inferred.");
            }
            return meaning;
        }

        /// <summary>
        /// Required string members start as "" so a row that never sets one holds an empty string,
        /// not null. EntityId depends only on lineage, family and key; RevisionId also depends on
        /// the salt.
        /// </summary>
        private T New<T>(string family, string key) where T : RegisterRow
        {
            var row = Activator.CreateInstance<T>();
            foreach (var property in typeof(T).GetProperties().Where(p => p.PropertyType == typeof(string) && p.IsDefined(typeof(RequiredMemberAttribute))))
            {
                property.SetValue(row, "");
            }
            row = (T)((RegisterRow)row with { });
            row.EntityId = Identity(family, key);
            row.RevisionId = Revision(family, key);
            row.ExternalKey = family + ":" + key;
            return row;
        }

        /// <summary>
        /// The first row added under a revision id wins, and later rows with the same id get the
        /// existing one back. Shared people, organizations, terms and field definitions are created
        /// once this way. Content that differs on later adds is dropped.
        /// </summary>
        private T Add<T>(T row) where T : RegisterRow
        {
            if (rows.TryGetValue(row.RevisionId, out var existing))
            {
                return (T)existing;
            }
            rows.Add(row.RevisionId, row);
            return row;
        }

        /// <summary>
        /// The NUL separators keep pairs such as ("ab","c") and ("a","bc") from hashing the same
        /// text.
        /// </summary>
        private string Identity(string family, string key) =>
            "import-" + ImportSource.Hash(profile.SourceLineage + "\0" + family + "\0" + key);

        /// <summary>
        /// Only the first 16 hex characters of the salt are appended, so revision ids stay shorter
        /// while still changing with the salt.
        /// </summary>
        private string Revision(string family, string key) =>
            Identity(family, key) + "-" + salt[..16];

        /// <summary>
        /// The UUID leaves out the salt, so a gage keeps the same UUID across re-imports of the
        /// same lineage. It uses the first 16 bytes of the hash.
        /// </summary>
        private Guid GageUuid(string key)
        {
            byte[] bytes = Convert.FromHexString(ImportSource.Hash(
                profile.SourceLineage + "\0gage\0" + key));
            return new Guid(bytes[..16]);
        }

        /// <summary>
        /// People are keyed by exact name text, so "J Smith" and "J. Smith" become two people.
        /// </summary>
        private string? Person(string? name) => string.IsNullOrWhiteSpace(name) ? null :
            Add(New<PersonRevision>("performer", name) with { DisplayName = name, IsActive = true }).RevisionId;

        /// <summary>
        /// Organizations are keyed by kind and name. One name used as manufacturer and as provider
        /// yields two organizations.
        /// </summary>
        private string? Organization(string kind, string? name) => string.IsNullOrWhiteSpace(name) ? null :
            Add(New<OrganizationRevision>(kind, name) with { DisplayName = name, Kind = kind, IsActive = true }).RevisionId;

        private string? Place(string kind, string? name) => string.IsNullOrWhiteSpace(name) ? null :
            Add(New<PlaceRevision>(kind, name) with { DisplayName = name, Kind = kind, IsActive = true }).RevisionId;

        /// <summary>
        /// One pick list per kind, each linked to the shop row added first in Build. Items are
        /// keyed by kind and exact name.
        /// </summary>
        private string? Term(string kind, string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            var term = Add(New<PickListRevision>("list", kind) with { ShopRevisionId = Revision("shop", "main"), Name = kind, Purpose = kind });
            return Add(New<PickListItemRevision>("term-" + kind, name) with
            {
                PickListRevisionId = term.RevisionId,
                StableItemId = Identity("term-" + kind, name),
                DisplayName = name
            }).RevisionId;
        }

        /// <summary>
        /// Null skips the field, but an empty string is still stored. The definition is shared by
        /// name; the value is keyed per gage and name.
        /// </summary>
        private void TextField(GageRevision gage, string key, string name, string? value)
        {
            if (value is null)
            {
                return;
            }
            var field = Add(New<CustomFieldDefinitionRevision>("source-field", name) with
            {
                TargetEntityType = "gage",
                Name = name,
                FieldType = CustomFieldType.Text
            });
            Add(New<CustomFieldValue>("source-field-value:" + name, key) with
            {
                TargetRevisionId = gage.RevisionId,
                DefinitionRevisionId = field.RevisionId,
                ValueType = CustomFieldType.Text,
                TextValue = value
            });
        }

        private TestPointKind? PointKind(SourceRow row)
        {
            string? code = row.Text("pointKind");
            string? meaning = code is null ? null : profile.PointKinds.GetValueOrDefault(code);
            if (meaning == "Variable") return TestPointKind.Variable;
            if (meaning == "Attribute") return TestPointKind.Attribute;
            row.Warn("POINT_KIND_REVIEW", "Point type is not mapped. Original measurements retained rather than assigned a guessed test type.");
            return null;
        }

        private static void ReviewPointLimits(SourceRow row, decimal? minimum, decimal? maximum)
        {
            if (minimum is decimal lower && maximum is decimal upper && lower > upper)
            {
                row.Warn("POINT_LIMITS_REVIEW",
                    "The source minimum exceeds the maximum. Both limits were " +
                    "retained as imported; nothing was swapped, corrected or " +
                    "reevaluated.");
            }
        }

        /// <summary>
        /// Within each parent, points are sorted by a leading "N." or "N)" number only when every
        /// name has one and all numbers differ. "10. Bore" and "2) Face" become 2 then 10. If any
        /// name lacks a number, source order stays. Nine digits always fit in an int.
        /// </summary>
        private IEnumerable<KeyValuePair<string, SourceRow>> OrderedPoints(string area, string parentField)
        {
            foreach (var group in source.Index(area).GroupBy(pair => pair.Value.Text(parentField), StringComparer.Ordinal))
            {
                var numbered = group.Select(pair => (pair,
                    number: System.Text.RegularExpressions.Regex.Match(
                        pair.Value.Text("name") ?? "", @"^\s*([0-9]{1,9})[.)]\s+\S",
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant) is {Success:true} m ?
                            int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : (int?)null)).ToArray();
                bool allNumbered = numbered.All(item => item.number is not null) &&
                    numbered.Select(item => item.number).Distinct().Count() == numbered.Length;
                var ordered = allNumbered
                    ? numbered.OrderBy(item => item.number)
                    : numbered.AsEnumerable();
                foreach (var item in ordered)
                {
                    yield return item.pair;
                }
            }
        }

        private void BuildPoints()
        {
            foreach (var (key, row) in OrderedPoints("gagePoints", "gageKey"))
            {
                string? parentKey = row.Text("gageKey");
                if (parentKey is null || !gages.TryGetValue(parentKey, out var gage))
                {
                    row.Warn("PLAN_GAGE_MISSING", "Measurement plan point retained because its gage was not mapped.");
                    continue;
                }
                var kind = PointKind(row);
                if (kind is null)
                {
                    continue;
                }
                var revision = Add(New<TestPointRevision>("gage-point", key) with
                {
                    TemplateRevisionId = gage.TemplateRevisionId,
                    DisplayOrder = gagePoints.Count,
                    Name = row.Text("name") ?? "",
                    Kind = kind.Value,
                    Unit = row.Text("unit"),
                    Nominal = row.Number("nominal"),
                    Minimum = row.Number("minimum"),
                    Maximum = row.Number("maximum"),
                    Comments = row.Text("comments"),
                    DecimalPrecision = row.Precision("precision"),
                    LowerTolerance = row.Number("lowerTolerance"),
                    UpperTolerance = row.Number("upperTolerance")
                });
                ReviewPointLimits(row, revision.Minimum, revision.Maximum);
                gagePoints[key] = revision;
            }
            foreach (var (key, row) in OrderedPoints("calibrationPoints", "calibrationKey"))
            {
                string? parentKey = row.Text("calibrationKey");
                if (parentKey is null || !calibrations.TryGetValue(parentKey, out var calibration))
                {
                    row.Warn("READING_CALIBRATION_MISSING", "Historical point/readings retained because its calibration was not mapped.");
                    continue;
                }
                var kind = PointKind(row);
                if (kind is null)
                {
                    continue;
                }
                var point = Add(New<CalibrationPlanPointFreeze>("calibration-point", key) with
                {
                    CalibrationRevisionId = calibration.RevisionId,
                    DisplayOrder = calibrationPoints.Count,
                    Name = row.Text("name") ?? "",
                    Kind = kind.Value,
                    Unit = row.Text("unit"),
                    Nominal = row.Number("nominal"),
                    Minimum = row.Number("minimum"),
                    Maximum = row.Number("maximum"),
                    Comments = row.Text("comments"),
                    DecimalPrecision = row.Precision("precision"),
                    LowerTolerance = row.Number("lowerTolerance"),
                    UpperTolerance = row.Number("upperTolerance")
                });
                ReviewPointLimits(row, point.Minimum, point.Maximum);
                calibrationPoints[key] = point;
                decimal? asFound = row.Number("asFound"), asLeft = row.Number("asLeft");
                if (kind == TestPointKind.Attribute && (asFound is not null || asLeft is not null))
                {
                    row.Warn("MIXED_READING_REVIEW",
                        "An attribute point contains numeric observations. Values and type are both retained; no pass/fail conversion or reevaluation was performed.");
                }
                // The reading uses the point's key under "reading". BuildStandards rebuilds this
                // id from the same key to link standards used.
                var reading = New<Reading>("reading", key) with
                {
                    CalibrationRevisionId = calibration.RevisionId,
                    CalibrationPlanPointRevisionId = point.RevisionId,
                    Sequence = point.DisplayOrder,
                    Unit = point.Unit,
                    OriginalPrecision = point.DecimalPrecision,
                    AsFoundValue = asFound,
                    AsLeftValue = asLeft,
                    AttributeResult = kind == TestPointKind.Attribute ? row.Text("attributeResult") : null,
                    EvaluatedResult = "Imported — not reevaluated",
                    LimitedUseReason = row.Boolean("limitedUse") == true ? "Source marked limited use; original disposition needs review." : null
                };
                Add(reading);
            }
        }

        private void BuildStandards()
        {
            foreach (var (key, row) in source.Index("requiredStandards"))
            {
                if (row.Text("pointKey") is not string pointKey || !gagePoints.TryGetValue(pointKey, out var point) ||
                    row.Text("standardKey") is not string standardKey || !gages.TryGetValue(standardKey, out var standard))
                {
                    row.Warn("REQUIRED_STANDARD_MISSING", "Required-standard relationship retained because one of its records was not mapped.");
                    continue;
                }
                Add(New<TestPointRequiredStandard>("required-standard", key) with
                {
                    TestPointRevisionId = point.RevisionId,
                    StandardGageUuid = standard.GageUuid,
                    RequirementNote = "Imported required reference; method suitability not reassessed."
                });
            }
            foreach (var (key, row) in source.Index("standardsAtUse"))
            {
                if (row.Text("pointKey") is not string pointKey || !calibrationPoints.TryGetValue(pointKey, out var point) ||
                    row.Text("standardKey") is not string standardKey || !gages.TryGetValue(standardKey, out var standard))
                {
                    row.Warn("USED_STANDARD_MISSING", "Historical standard relationship retained because one of its records was not mapped.");
                    continue;
                }
                // The reading id is derived from pointKey, and that key is in calibrationPoints,
                // so the matching reading was added in BuildPoints.
                Add(New<ReadingStandardSnapshot>("used-standard", key) with
                {
                    ReadingRevisionId = Revision("reading", pointKey),
                    StandardGageUuid = standard.GageUuid,
                    HumanGageIdAtUse = standard.HumanGageId,
                    TraceabilityIdentifierAtUse = row.Text("traceability"),
                    DueDateAtUse = row.Date("nextDue"),
                    DueStateAtUse = "Imported; acceptability unverified. Display ID resolved from imported register."
                });
            }
        }

        private void BuildProcedures()
        {
            foreach (var (key, row) in source.Index("procedures"))
            {
                string? text = row.Text("text");
                DateOnly? date = row.Date("effectiveDate");
                var usableFile = selectedFiles.GetValueOrDefault(("procedures", key));
                bool selectedContent = usableFile?.Bytes is not null;
                int fileIndex = -1;
                string? sourcePath = row.Text("path");
                if (!string.IsNullOrEmpty(sourcePath))
                {
                    string note = selectedContent
                        ? InstructionSelectionNotice(text)
                        : (MissingFileNote(usableFile) +
                            " The instruction stays in Import review until supported content is supplied.");
                    if (date is null)
                    {
                        note += " The source effective date is not recorded.";
                    }
                    fileIndex = fileReferences.Count;
                    fileReferences.Add(new ImportFileReference(key, SourceFilename(sourcePath),
                        "Instruction · " + (row.Text("identity") ?? key) + " · " + row.Text("title"),
                        true,
                        note
                            , "procedures"));
                }
                // The file reference above is still listed even when the instruction is skipped
                // here.
                if (text is null && !selectedContent)
                {
                    row.Warn("INSTRUCTION_REVIEW", "Instruction retained for review: supported content is absent. External document paths were not followed.");
                    continue;
                }
                // Selected bytes take priority, so the source text is converted only when no
                // usable file was selected.
                if (!selectedContent)
                {
                    try
                    {
                        // text is non-null here, because null text without selected content
                        // already continued above.
                        text = ImportedInstructionText.Read(text!, out bool simplified);
                        if (simplified)
                        {
                            row.Warn("INSTRUCTION_RICH_TEXT", "Rich-text formatting simplified for display. The complete original source text is retained.");
                        }
                    }
                    catch (Exception exception) when (exception is InvalidDataException
                        or System.Xml.XmlException
                        or ArgumentException or InvalidOperationException or NotSupportedException
                        or FormatException or IndexOutOfRangeException
                        or System.Text.RegularExpressions.RegexMatchTimeoutException)
                    {
                        row.Warn("INSTRUCTION_REVIEW", "The rich-text instruction could not be converted without unsupported content. Its original text is retained for review.");
                        continue;
                    }
                }
                // Rewrites the file note only after conversion succeeded. A failed conversion
                // keeps the earlier note.
                if (!selectedContent && fileIndex >= 0)
                {
                    fileReferences[fileIndex] = fileReferences[fileIndex] with
                    {
                        Note = MissingFileNote(usableFile) +
                            " The source instruction is displayed as plain text; rich-text formatting may be simplified." +
                            (date is null ? " The source effective date is not recorded." : "")
                    };
                }
                if (date is null)
                {
                    row.Warn("INSTRUCTION_DATE_UNKNOWN", "The instruction is available with its source effective date left blank. No date was inferred.");
                }
                string digest = EnsureImportedContent(selectedContent
                    ? usableFile!.Bytes! : Encoding.UTF8.GetBytes(text!));
                procedures[key] = Add(New<ProcedureRevision>("instruction", key) with
                {
                    ProcedureIdentity = row.Text("identity") ?? key,
                    RevisionCode = row.Text("revision") ?? "",
                    Title = row.Text("title") ?? "",
                    EffectiveDate = date,
                    MediaType = selectedContent ? usableFile!.MimeType : "text/plain",
                    FrozenContentSha256 = digest
                });
                if (selectedContent)
                {
                    row.Warn("INSTRUCTION_SELECTED_CONTENT", InstructionSelectionNotice(text));
                }
                else if (!string.IsNullOrEmpty(row.Text("path")))
                {
                    row.Warn("INSTRUCTION_FILE_MISSING", "An additional instruction document path exists; its bytes were not supplied or followed.");
                }
            }
            foreach (var (key, row) in source.Index("gageInstructions"))
            {
                if (row.Text("gageKey") is not string gageKey || !gages.TryGetValue(gageKey, out var gage) ||
                    row.Text("procedureKey") is not string procedureKey || !procedures.TryGetValue(procedureKey, out var procedure))
                {
                    row.Warn("INSTRUCTION_LINK_REVIEW", "Instruction link retained because an endpoint was not mapped.");
                    continue;
                }
                Add(New<GageProcedureLink>("gage-instruction", key) with
                {
                    GageRevisionId = gage.RevisionId,
                    ProcedureRevisionId = procedure.RevisionId,
                    Purpose = "Imported source link"
                });
            }
            // Historical instruction links are never mapped; each row gets a warning.
            foreach (var row in source.Rows("calibrationInstructions"))
            {
                row.Warn("HISTORICAL_INSTRUCTION_REVIEW", "Historical instruction link retained. The available current instruction was not falsely frozen as the version used then.");
            }
        }

        private void BuildFiles()
        {
            foreach (var (key, row) in source.Index("files"))
            {
                // Backslashes are normalized so Windows-style paths still yield their last
                // segment.
                string label = row.Text("path")?.Replace('\\', '/').Split('/').LastOrDefault() ?? "Missing source document";
                if (string.IsNullOrWhiteSpace(label))
                {
                    label = "Missing source document";
                }
                if (row.Text("calibrationKey") is not string cKey || !calibrations.TryGetValue(cKey, out var calibration))
                {
                    fileReferences.Add(new ImportFileReference(key, label, "Unmapped calibration", false,
                        "Resolve its calibration first; the original file reference is retained.", "files"));
                    // Copied bytes selected for an attachment whose calibration is unmapped abort
                    // the whole preview.
                    if (selectedFiles.ContainsKey(("files", key)))
                    {
                        throw new ArgumentException(
                            "Resolve the attachment's calibration before binding its copied bytes.");
                    }
                    row.Warn("FILE_CALIBRATION_MISSING", "File reference retained because its calibration was not mapped.");
                    continue;
                }
                var usableFile = selectedFiles.GetValueOrDefault(("files", key));
                bool selectedBytes = usableFile?.Bytes is not null;
                string note = selectedBytes
                    ? "Selected copied bytes verified; the original source path remains archived."
                    : MissingFileNote(usableFile);
                // Every mapped calibration's gage came from gages, so Single finds exactly one.
                fileReferences.Add(new ImportFileReference(key, label,
                    $"{gages.Values.Single(g => g.RevisionId == calibration.GageRevisionId).HumanGageId} · {calibration.PerformedOn:yyyy-MM-dd}", true, note, "files"));
                if (selectedBytes)
                {
                    EnsureImportedContent(usableFile!.Bytes!);
                }
                var attachment = Add(New<AttachmentRevision>("file", key) with
                {
                    MimeType = usableFile?.MimeType ?? "application/octet-stream",
                    Kind = "imported_reference",
                    Description = row.Text("description"),
                    ContentSha256 = selectedBytes ? usableFile!.Proof.Sha256 : null,
                    ByteLength = selectedBytes ? usableFile!.Proof.ByteLength : null,
                    OriginalFilename = selectedBytes
                        ? Path.GetFileName(usableFile!.Proof.RelativePath) : label,
                    IsMissing = !selectedBytes,
                    MissingReason = selectedBytes ? null : note
                });
                Add(New<AttachmentLink>("calibration-file", key) with
                {
                    AttachmentRevisionId = attachment.RevisionId,
                    TargetEntityType = "CalibrationRevision",
                    TargetRevisionId = calibration.RevisionId,
                    Purpose = "calibration_evidence"
                });
                if (!selectedBytes)
                {
                    row.Warn("DOCUMENT_BYTES_MISSING", "File reference is visible as missing. No source path, network share or URL was opened.");
                }
            }
        }

        /// <summary>
        /// Content is keyed by its SHA-256, so identical bytes from several attachments or
        /// instructions are stored once.
        /// </summary>
        private string EnsureImportedContent(byte[] bytes)
        {
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (!rows.Values.OfType<AttachmentContent>().Any(content =>
                content.ContentSha256 == hash))
            {
                Add(New<AttachmentContent>("copied-file-content", hash) with
                {
                    ContentSha256 = hash,
                    Bytes = bytes,
                    ByteLength = bytes.LongLength
                });
            }
            return hash;
        }

        /// <summary>
        /// A trailing separator leaves an empty last segment, which also falls back to the
        /// missing-document label.
        /// </summary>
        private static string SourceFilename(string path) =>
            path.Replace('\\', '/').Split('/').LastOrDefault()
                is { Length: > 0 } name ? name : "Missing source document";

        private static string MissingFileNote(SelectedImportFile? file) =>
            file is null
                ? "No copied file selected. Reference stays visibly missing."
                : "Selected file: " + file.Proof.State + ". Reference stays visibly missing.";

        private static string InstructionSelectionNotice(string? text) =>
            (text is null
                ? "" : "The selected document replaces the displayed source text; "
                    + "the original text remains in the source archive. ")
            + "These bytes were selected at import and are not verified as "
            + "the historical version effective on the source date. "
            + "Historical calibration links remain unfrozen.";

        private void BuildPhotos()
        {
            foreach (var (key, row) in source.Index("gages"))
            {
                string? sourcePath = row.Text("photoPath");
                if (sourcePath is null || sourcePath.Length == 0)
                {
                    continue;
                }
                string label = SourceFilename(sourcePath);
                var usableFile = selectedFiles.GetValueOrDefault(("gages", key));
                if (!gages.TryGetValue(key, out var gage))
                {
                    fileReferences.Add(new ImportFileReference(
                        key, label, "Unmapped gage · primary photo", false,
                        "Resolve its gage first; the original photo reference stays archived.", "gages"));
                    // Any selection for an unmapped gage aborts the preview, even one without
                    // usable bytes.
                    if (usableFile is not null)
                    {
                        throw new ArgumentException(
                            "Resolve the photo's gage before binding its copied bytes.");
                    }
                    continue;
                }
                bool selected = usableFile?.Bytes is not null;
                string note = selected
                    ? "Selected image becomes the primary gage photo. Original source path stays archived; " +
                      "no historical photo date is asserted."
                    : MissingFileNote(usableFile);
                fileReferences.Add(new ImportFileReference(
                    key, label, gage.HumanGageId + " · Primary gage photo", true, note, "gages"));
                string? digest = selected ? EnsureImportedContent(usableFile!.Bytes!) : null;
                var attachment = Add(New<AttachmentRevision>("gage-photo", key) with
                {
                    MimeType = selected ? usableFile!.MimeType : "application/octet-stream",
                    Kind = "image",
                    Description = "Imported primary gage photo",
                    ContentSha256 = digest,
                    ByteLength = selected ? usableFile!.Proof.ByteLength : null,
                    OriginalFilename = selected
                        ? Path.GetFileName(usableFile!.Proof.RelativePath) : label,
                    IsMissing = !selected,
                    MissingReason = selected ? null : note
                });
                Add(New<AttachmentLink>("gage-photo-link", key) with
                {
                    AttachmentRevisionId = attachment.RevisionId,
                    TargetEntityType = "GageRevision",
                    TargetRevisionId = gage.RevisionId,
                    Purpose = "gage_photo"
                });
                if (!selected)
                {
                    row.Warn("PHOTO_BYTES_MISSING", note);
                }
            }
        }
    }
}
