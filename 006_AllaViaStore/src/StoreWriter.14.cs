/*
 * Writes to one local SQLite register file and keeps an audit trail of every change. The static
 * Create and Open methods check the path and schema, then hand back a writer that owns a single
 * connection until Dispose. Each command follows the same order: check the actor, begin a
 * transaction, demand record access, insert an action-log entry, insert rows tied to that action
 * id, record the action's targets, then commit. Spreadsheet imports, register imports and status
 * rules look for an earlier commit of the same request and answer from it instead of writing
 * again. Backup and export record their audit entry first and then copy or read the data.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// The only public write entry point. Commands cross this class in an exact versioned shape and
/// receive a small result; callers never receive a transaction, database or table writer.
/// </summary>
public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Private, so every instance comes from Create or Open, which have already checked the path
    /// and the schema of the file.
    /// </summary>
    private StoreWriter(string path, SqliteConnection connection)
    {
        Path = path;
        this.connection = connection;
    }

    /// <summary>
    /// Holds the normalized path returned by StorePathGuard, not the caller's string. Backup and
    /// export also use it as the target of their audit entries.
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// Saves every confirmed row as a new gage in one transaction and returns a receipt. The
    /// receipt is built by reading the saved rows back from the store. It is also stored as JSON,
    /// so a retry with the same source, plan and review gets the first receipt back unchanged.
    /// </summary>
    public SpreadsheetImportReceipt ImportSpreadsheet(
        string reviewId,
        string sourceHash,
        string planHash,
        string reviewJson,
        IReadOnlyList<SpreadsheetImportItem> items,
        ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        // Each rule rejects the whole review before any write. The review id must be a GUID, both
        // hashes must be 64 characters, there may be at most 10000 items, and the review JSON may
        // hold at most 24 × 1024 × 1024 = 25,165,824 characters. Row numbers must be unique, so
        // two items for row 7 give Distinct().Count() = 1 ≠ 2. An item with no record must be
        // marked NeedsReview. Records may not carry a GageUuid or an expected revision, because
        // this path only creates gages.
        if (!Guid.TryParse(reviewId, out _) ||
            sourceHash.Length != 64 ||
            planHash.Length != 64 ||
            items.Count > 10000 ||
            reviewJson.Length > 24 * 1024 * 1024 ||
            items.Select(item => item.Row).Distinct().Count() != items.Count ||
            items.Any(item => (item.Record is null && !item.NeedsReview) ||
                              item.Record?.GageUuid is not null ||
                              item.Record?.ExpectedRevisionId is not null))
        {
            throw new InvalidStoreCommandException("The spreadsheet review is invalid. Review the file again.");
        }

        // The transaction is not deferred, so the write lock is held from the start, before the
        // duplicate checks read anything.
        using var transaction = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(transaction, actor);
        // The import is identified by the source hash, the plan hash and the review id (as
        // correlation). Resubmitting the same file, plan and review therefore finds the same
        // batch.
        var descriptor = new ImportDescriptor(
            "spreadsheet",
            "1",
            new Dictionary<string, string> { ["source"] = sourceHash },
            planHash,
            reviewId);
        var existing = FindExistingBatch(descriptor, transaction);
        if (existing is not null)
        {
            // This is a replay. Exactly one stored receipt must belong to the batch, or Single
            // throws. The caller gets the original ids and timestamp, and no new action is
            // recorded.
            var stored = ReadCurrentRows<UnmappedLeftover>(transaction)
                .Single(leftover => IsReceiptForBatch(leftover, existing));
            return JsonSerializer.Deserialize<SpreadsheetImportReceipt>(stored.RawValue)!;
        }

        // A receipt for this review id exists, but the batch did not match, so the source or plan
        // hash differs from the first commit.
        if (ReadCurrentRows<UnmappedLeftover>(transaction).Any(leftover => IsReceiptForReview(leftover, reviewId)))
        {
            throw new InvalidStoreCommandException("This review was already committed with different choices.");
        }

        var batchId = Guid.NewGuid().ToString("D");
        InsertImportBatch(transaction, batchId, descriptor);
        var actionId = StoreSchema.InsertAction(
            connection,
            transaction,
            actor,
            "spreadsheet.import",
            "1",
            batchId,
            "accepted",
            "Imported confirmed spreadsheet rows.",
            reviewId);
        // This set of existing gage IDs ignores case. Adding each new ID catches clashes with the
        // store and with earlier rows in this file alike, so "ab-1" after "AB-1" is rejected. The
        // throw leaves the transaction uncommitted, and disposing it rolls back every row already
        // saved.
        var gageIds = ReadCurrentRows<GageRevision>(transaction)
            .Select(g => g.HumanGageId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var saved = new List<SpreadsheetSavedGage>();
        foreach (var item in items)
        {
            var record = item.Record;
            // Validation allows a null record only for NeedsReview items. These rows save nothing
            // and get no entry in the receipt.
            if (record is null)
            {
                continue;
            }

            if (!gageIds.Add(record.HumanGageId))
            {
                throw new InvalidStoreCommandException($"Gage ID '{record.HumanGageId}' already exists. Nothing was imported. Review the rows again.");
            }

            if (item.NeedsReview)
            {
                // The lookup reads through the current transaction, so a status inserted for an
                // earlier row in this import is found by later rows. At most one such status is
                // created per import.
                var status = ReadCurrentRows<StatusDefinitionRevision>(transaction)
                    .FirstOrDefault(s => !s.IsRetired && s.Name == "Needs Review" && s.Meaning == "unverified_import");
                if (status is null)
                {
                    // A new status uses one id for its revision, entity and external key.
                    var statusId = NewRevisionId("status");
                    status = new StatusDefinitionRevision
                    {
                        RevisionId = statusId,
                        EntityId = statusId,
                        ExternalKey = statusId,
                        Name = "Needs Review",
                        Meaning = "unverified_import",
                        Color = "#B77720",
                        ParticipatesInDueList = false,
                    };
                    InsertValidatedRow(transaction, actionId, status);
                }

                // This copies the record with its status replaced. The due-list flag is forced to
                // false, so an unverified import never appears on the due list.
                record = record with
                {
                    Status = new GageTermSelection
                    {
                        DisplayName = status.Name,
                        RevisionId = status.RevisionId,
                        TargetType = "status",
                    },
                    StatusParticipatesInDueList = false,
                };
            }

            var write = SaveGageInTransaction(record, actor, reviewId, transaction);
            // The receipt values come from the rows as stored, so they reflect whatever
            // normalization happened during the save rather than the caller's input.
            var gage = ReadCurrentRows<GageRevision>(transaction).Single(g => g.RevisionId == write.RevisionId);
            var dueDate = ReadCurrentRows<PostedDueDate>(transaction)
                .SingleOrDefault(d => d.GageRevisionId == gage.RevisionId);
            var interval = ReadCurrentRows<IntervalDeterminationRevision>(transaction)
                .SingleOrDefault(d => d.GageRevisionId == gage.RevisionId);
            var statusEvent = ReadCurrentRows<StatusEvent>(transaction)
                .SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
            // Each value becomes display text, or null when the reference is absent. Owner uses
            // the organization name first and falls back to the person's display name. Dates are
            // written as yyyy-MM-dd. Range is formatted invariantly, so a minimum of 0 and a
            // maximum of 25.4 give "0 to 25.4". Interval joins its value and unit with a space.
            var values = new Dictionary<string, string?>
            {
                ["HumanGageId"] = gage.HumanGageId,
                ["Description"] = gage.Description,
                ["SerialNumber"] = gage.SerialNumber,
                ["Model"] = gage.Model,
                ["Notes"] = gage.Notes,
                ["Manufacturer"] = OrganizationName(transaction, gage.ManufacturerOrganizationRevisionId),
                ["Calibrator"] = OrganizationName(transaction, gage.DefaultProviderOrganizationRevisionId),
                ["Owner"] = OrganizationName(transaction, gage.OwnerOrganizationRevisionId)
                    ?? ReadRows<PersonRevision>(transaction)
                        .SingleOrDefault(p => p.RevisionId == gage.OwnerPersonRevisionId)?.DisplayName,
                ["Department"] = ReadRows<PickListItemRevision>(transaction)
                    .SingleOrDefault(p => p.RevisionId == gage.DepartmentPickListItemRevisionId)?.DisplayName,
                ["StorageLocation"] = ReadRows<PlaceRevision>(transaction)
                    .SingleOrDefault(p => p.RevisionId == gage.HomePlaceRevisionId)?.DisplayName,
                ["Status"] = ReadRows<StatusDefinitionRevision>(transaction)
                    .SingleOrDefault(s => s.RevisionId == statusEvent?.StatusDefinitionRevisionId)?.Name,
                ["CalibrationInterval"] = interval is null
                    ? null
                    : $"{interval.SelectedIntervalValue} {interval.SelectedIntervalUnit}",
                ["LastCalibrationDate"] = interval?.LastCalibrationDate?.ToString("yyyy-MM-dd"),
                ["NextDueDate"] = dueDate?.LocalDueDate.ToString("yyyy-MM-dd"),
                ["Range"] = gage.RangeMinimum is null
                    ? null
                    : FormattableString.Invariant($"{gage.RangeMinimum} to {gage.RangeMaximum}"),
                ["Resolution"] = gage.Resolution?.ToString(CultureInfo.InvariantCulture),
                ["MeasurementUnit"] = gage.MeasurementUnit,
            };
            // The calibration source is looked up as a gage custom field named "Calibration
            // source". It stays null when the gage has no matching value.
            var sourceDefinition = ReadCurrentRows<CustomFieldDefinitionRevision>(transaction)
                .FirstOrDefault(d => d.Name == "Calibration source" && d.TargetEntityType == "gage");
            values["CalibrationSource"] = ReadCurrentRows<CustomFieldValue>(transaction)
                .SingleOrDefault(v => v.TargetRevisionId == gage.RevisionId && v.DefinitionRevisionId == sourceDefinition?.RevisionId)
                ?.TextValue;
            saved.Add(new SpreadsheetSavedGage(item.Row, write.GageUuid, write.RevisionId, values));
        }

        var receipt = new SpreadsheetImportReceipt(reviewId, reviewJson, saved, DateTimeOffset.UtcNow);
        // The receipt is stored as a leftover row with a JSON raw value, keyed by the review id
        // and pointing at the batch id. This is the row the two replay checks above look for.
        var receiptRow = new UnmappedLeftover
        {
            RevisionId = NewRevisionId("spreadsheet-receipt"),
            EntityId = $"spreadsheet:{reviewId}",
            ExternalKey = $"spreadsheet:{reviewId}",
            SourceEntityType = "spreadsheet_receipt",
            SourceExternalKey = batchId,
            SourceFieldName = "review",
            RawValueKind = "json",
            RawValue = JsonSerializer.Serialize(receipt),
        };
        InsertValidatedRow(transaction, actionId, receiptRow);
        // The batch is recorded as a target of the import action, so the audit trail links the
        // action to the batch.
        InsertActionTarget(transaction, actionId, "import_batch", batchId);
        CommitDomainCommand(transaction);
        return receipt;
    }

    /// <summary>
    /// Changes only whether a status takes part in the due list. The new revision id comes from the
    /// request id. A repeated request with the same input, review hash and actor returns the stored
    /// revision, and any other repeat is refused.
    /// </summary>
    public StatusDefinitionRevision SaveStatusRule(StatusRuleInput input, string reviewHash, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        using var transaction = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(transaction, actor);
        // The correlation id joins the request id to AccessPasswords.Subject of the serialized
        // input and review hash. Reusing a request id with different input therefore yields a
        // different correlation id and fails the replay check.
        var revisionId = "status-rule:" + input.RequestId.ToString("D");
        var correlationId = input.RequestId.ToString("D") + ":" +
            AccessPasswords.Subject(JsonSerializer.Serialize(new { input, reviewHash }));
        var existing = ReadRows<StatusDefinitionRevision>(transaction)
            .SingleOrDefault(s => s.RevisionId == revisionId);
        if (existing is not null)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // This joins the stored revision to the action that wrote it. That action's
            // correlation id, Windows SID, account revision (compared as null when NULL) and
            // machine name must all equal the current request's.
            command.CommandText = "SELECT a.correlation_id, a.actor_windows_sid, a.actor_account_revision_id, a.machine_name FROM status_definition_revision s JOIN action_log a ON a.command_id=s.command_id WHERE s.revision_id=$id";
            command.Parameters.AddWithValue("$id", revisionId);
            using var reader = command.ExecuteReader();
            if (!reader.Read() ||
                reader.GetString(0) != correlationId ||
                reader.GetString(1) != actor.WindowsSid ||
                (reader.IsDBNull(2) ? null : reader.GetString(2)) != actor.AccountRevisionId ||
                reader.GetString(3) != actor.MachineName)
            {
                throw new InvalidStoreCommandException("This status-rule request was already recorded with different details or a different person. Its history cannot be overwritten.");
            }

            return existing;
        }

        // The review is recomputed from current data. Its hash must equal the one the caller
        // reviewed, so any change to the affected gages or work since then stops the save.
        var review = StoreReader.ReviewStatusRule(connection, input);
        if (review.ReviewHash != reviewHash)
        {
            throw new InvalidStoreCommandException("The affected gages or work changed. Review the rule again; nothing was saved.");
        }

        var before = review.Before.Definition;
        // The new revision copies the reviewed definition and supersedes it. Only the due-list
        // flag changes.
        var revision = before with
        {
            RevisionId = revisionId,
            SupersedesRevisionId = before.RevisionId,
            ParticipatesInDueList = input.ParticipatesInDueList,
        };
        var actionId = StoreSchema.InsertAction(
            connection,
            transaction,
            actor,
            "status.due_rule",
            "1",
            null,
            "accepted",
            input.Reason.Trim(),
            correlationId);
        InsertValidatedRow(transaction, actionId, revision);
        InsertActionTarget(transaction, actionId, "StatusDefinitionRevision", revision.EntityId, revisionId);
        // The dictionary is keyed by current gage revision id. The indexer below throws if an
        // affected gage revision is no longer current, and the exception leaves the transaction
        // uncommitted.
        var gages = ReadCurrentRows<GageRevision>(transaction).ToDictionary(g => g.RevisionId);
        // Each affected gage gets a new calibration state entry under this action. It points at
        // the new status revision, uses the gage's effective date from the review, and carries the
        // reason with a "Due-list rule changed:" prefix.
        foreach (var affected in review.Before.Gages)
        {
            AppendCalibrationGageState(
                transaction,
                actionId,
                gages[affected.GageRevisionId],
                revisionId,
                affected.EffectiveOn,
                "Due-list rule changed: " + input.Reason.Trim(),
                null,
                null,
                false,
                "calibration_completion",
                null,
                false,
                null,
                false,
                null,
                null);
        }

        CommitDomainCommand(transaction);
        return revision;
    }

    /// <summary>
    /// The public overload uses the default path probe.
    /// </summary>
    public static StoreWriter Create(string path, ActorSnapshot actor) => Create(path, actor, null);

    internal static StoreWriter Create(string path, ActorSnapshot actor, IStorePathProbe? pathProbe)
    {
        ValidateActor(actor);
        // The path must pass DemandLocal. An existing file is never overwritten.
        var normalized = StorePathGuard.DemandLocal(path, pathProbe);
        if (File.Exists(normalized))
        {
            throw new StoreFileAlreadyExistsException(normalized);
        }

        var directory = System.IO.Path.GetDirectoryName(normalized);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidStoreCommandException("The store path must have a parent directory.");
        }

        // If setup fails after the file opens, the connection is disposed and the new files are
        // deleted before rethrowing. Store exceptions pass through unchanged. I/O, access and
        // SQLite errors are wrapped as StoreIoException after another attempt to delete the files.
        try
        {
            Directory.CreateDirectory(directory);
            var connection = OpenWritable(normalized, create: true);
            try
            {
                // The file is validated in full after the schema is created, so the returned
                // writer only ever wraps a file that passed.
                StoreSchema.CreateCurrent(connection, actor);
                StoreFileValidation.ValidateFull(connection);
                return new StoreWriter(normalized, connection);
            }
            catch
            {
                connection.Dispose();
                DeleteNewStoreFiles(normalized);
                throw;
            }
        }
        catch (StoreException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            DeleteNewStoreFiles(normalized);
            throw new StoreIoException($"Could not create store '{normalized}'.", exception);
        }
    }

    public static StoreWriter Open(string path, ActorSnapshot migrationActor) =>
        Open(path, migrationActor, null);

    /// <summary>
    /// The schema version is checked before a writable connection opens. Version 33 opens directly,
    /// a higher version is refused, and a lower one is migrated in place under the migration actor
    /// first.
    /// </summary>
    internal static StoreWriter Open(string path, ActorSnapshot migrationActor, IStorePathProbe? pathProbe)
    {
        ValidateActor(migrationActor);
        var normalized = StorePathGuard.DemandLocal(path, pathProbe);
        if (!File.Exists(normalized))
        {
            throw new StoreFileNotFoundException(normalized);
        }

        var version = StoreFileValidation.ValidateForOpen(normalized);
        if (version > 33)
        {
            throw new FutureStoreSchemaException(version, 33);
        }

        if (version < 33)
        {
            StoreMigrator.MigrateToCurrent(normalized, migrationActor);
        }

        try
        {
            // SQLite failures here mean the file is not usable as a store and become
            // InvalidStoreFileException. I/O and access failures become StoreIoException.
            var connection = OpenWritable(normalized);
            return new StoreWriter(normalized, connection);
        }
        catch (StoreException)
        {
            throw;
        }
        catch (SqliteException exception)
        {
            throw new InvalidStoreFileException($"Could not open AllaVia store '{normalized}'.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new StoreIoException($"Could not open AllaVia store '{normalized}'.", exception);
        }
    }

    /// <summary>
    /// Imports a register snapshot as one batch. Saved-name changes and certificates are refused
    /// because they have their own workflows. Rows are enumerated and validated before the
    /// transaction begins, so a bad snapshot writes nothing.
    /// </summary>
    public ImportResult Import(RegisterSnapshot snapshot, ImportDescriptor descriptor, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(descriptor);
        ValidateActor(actor);
        ValidateImportDescriptor(descriptor);
        if (snapshot.SavedTermChanges.Count != 0)
        {
            throw new InvalidStoreCommandException("Saved-name changes must use Edit or Merge, or verified whole-database recovery.");
        }

        if (snapshot.IssuedCertificates.Count != 0 || snapshot.CertificateDispositions.Count != 0)
        {
            throw new InvalidStoreCommandException("Issued certificates must use the issuance workflow or verified whole-database recovery, not a register import.");
        }

        var rows = RegisterModel.EnumerateRows(snapshot).ToArray();
        ValidateSnapshot(rows);

        using var transaction = connection.BeginTransaction();
        var existing = FindExistingBatch(descriptor, transaction);
        DemandRecordAccess(transaction, actor);
        // A descriptor that matches an earlier batch still records an action, with outcome no_op,
        // pointing at that batch. The result reports a replay with zero rows inserted.
        if (existing is not null)
        {
            var replayActionId = StoreSchema.InsertAction(
                connection,
                transaction,
                actor,
                "register.import",
                "1",
                existing,
                "no_op",
                "Identical source content was already imported.",
                descriptor.CorrelationId);
            InsertActionTarget(transaction, replayActionId, "import_batch", existing, null);
            CommitDomainCommand(transaction);
            return new ImportResult(existing, true, 0, replayActionId);
        }

        var batchId = Guid.NewGuid().ToString("D");
        InsertImportBatch(transaction, batchId, descriptor);
        var actionId = StoreSchema.InsertAction(
                connection,
                transaction,
                actor,
                "register.import",
                "1",
                batchId,
                "accepted",
                null,
                descriptor.CorrelationId);
        // Gage identities are ensured once per pair of entity id and gage UUID, before any row is
        // inserted.
        foreach (var gage in rows.Select(item => item.Row)
            .OfType<GageRevision>()
            .DistinctBy(gage => (gage.EntityId, gage.GageUuid)))
        {
            EnsureGageIdentity(transaction, actionId, gage);
        }

        var inserted = 0;
        // Only one action target is recorded per pair of type name and entity id. Three revisions
        // of one gage in a snapshot give one target, carrying the first revision's id.
        var seenTargets = new HashSet<(string Type, string EntityId)>();
        foreach (var (type, row) in rows)
        {
            EnsureExternalIdentity(transaction, descriptor.SourceSystem, batchId, type, row);
            // InsertRow returns the number of rows it added, and that number is summed into the
            // result. Imports may carry historical records, which corrections may not.
            inserted += InsertRow(transaction, actionId, type, row, true);
            if (seenTargets.Add((type.Name, row.EntityId)))
            {
                InsertActionTarget(transaction, actionId, type.Name, row.EntityId, row.RevisionId);
            }
        }

        DemandImportedAttributePairs(transaction, actionId);
        // Saved names are revalidated only when the snapshot holds people, organizations or
        // places.
        if (snapshot.People.Count != 0 || snapshot.Organizations.Count != 0 || snapshot.Places.Count != 0)
        {
            StoreReader.ValidateSavedNames(connection);
        }

        InsertActionTarget(transaction, actionId, "import_batch", batchId);
        CommitDomainCommand(transaction);
        return new ImportResult(batchId, false, inserted, actionId);
    }

    /// <summary>
    /// Appends one superseding row and returns the id of the action that records it. Saved-name
    /// changes and certificate records are refused because they are immutable here.
    /// </summary>
    public string AppendCorrection(RegisterRow correction, ActorSnapshot actor, string reason, string? correlationId = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(correction);
        ValidateActor(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        if (correction is SavedTermChange)
        {
            throw new InvalidStoreCommandException("Saved-name changes are permanent audit records; use Edit or Merge for a new change.");
        }
        if (correction is IssuedCalibrationCertificate or CertificateDisposition)
        {
            throw new InvalidStoreCommandException("Issued certificates and their dispositions are immutable. Use the explicit certificate withdrawal or replacement workflow.");
        }

        if (string.IsNullOrWhiteSpace(correction.SupersedesRevisionId))
        {
            throw new InvalidStoreCommandException("A correction must name the revision it supersedes.");
        }

        var type = correction.GetType();
        // The lookup uses the exact runtime type, so any type not listed in the manifest is
        // refused.
        if (!StoreSchemaManifest.TablesByType.ContainsKey(type))
        {
            throw new InvalidStoreCommandException($"Type {type.Name} is not in the register schema.");
        }

        ValidateSnapshot([(type, correction)]);

        using var transaction = connection.BeginTransaction();
        // The superseded revision's entity id must equal the correction's under ordinal
        // comparison, so a correction cannot move history to another entity.
        var existingEntityId = ReadExistingEntityId(transaction, type, correction.SupersedesRevisionId);
        DemandRecordAccess(transaction, actor);
        if (!StringComparer.Ordinal.Equals(existingEntityId, correction.EntityId))
        {
            throw new InvalidStoreCommandException("A correction must keep the superseded row's stable entity id.");
        }

        // The stored gage UUID is compared, ignoring case, with the correction's UUID in "D"
        // format. A superseded revision that cannot be found reads as null and is refused.
        if (correction is GageRevision gage)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT gage_uuid FROM gage_revision WHERE revision_id=$revision;";
            command.Parameters.AddWithValue("$revision", correction.SupersedesRevisionId);
            var existingUuid = command.ExecuteScalar() as string;
            if (!StringComparer.OrdinalIgnoreCase.Equals(existingUuid, gage.GageUuid.ToString("D")))
            {
                throw new InvalidStoreCommandException("A gage correction cannot change the immutable gage UUID.");
            }
        }

        // For a completed calibration, the performed date, due date at completion, outcome and
        // work type are locked. Other fields may still be corrected here.
        if (correction is CalibrationRevision correctedCalibration)
        {
            var prior = ReadRows<CalibrationRevision>(transaction)
                .Single(revision => revision.RevisionId == correction.SupersedesRevisionId);
            if (prior.State == CalibrationState.Completed &&
                (prior.PerformedOn != correctedCalibration.PerformedOn ||
                 prior.DueDateAtCompletion != correctedCalibration.DueDateAtCompletion ||
                 prior.Outcome != correctedCalibration.Outcome ||
                 prior.WorkType != correctedCalibration.WorkType))
            {
                throw new InvalidStoreCommandException("Completed date, due date and result corrections must use their owning calibration workflow, not an isolated row replacement.");
            }
        }
        var actionId = StoreSchema.InsertAction(
                connection,
                transaction,
                actor,
                "register.correct",
                "1",
                null,
                "accepted",
                reason: reason,
                correlationId: correlationId);
        // Corrections may not add historical records, unlike imports.
        InsertRow(transaction, actionId, type, correction, false);
        // Saved names are revalidated when the correction touches a person, organization or place.
        if (correction is PersonRevision or OrganizationRevision or PlaceRevision)
        {
            StoreReader.ValidateSavedNames(connection);
        }
        InsertActionTarget(transaction, actionId, type.Name, correction.EntityId, correction.RevisionId);
        CommitDomainCommand(transaction);
        return actionId;
    }

    public string Backup(string destinationPath, ActorSnapshot actor) => Backup(destinationPath, actor, null);

    /// <summary>
    /// Copies the live database to a new file and returns its normalized path. An existing
    /// destination is refused. The audit entry is committed before the copy, so the backup contains
    /// its own entry, and the entry remains even if the copy fails.
    /// </summary>
    internal string Backup(string destinationPath, ActorSnapshot actor, IStorePathProbe? pathProbe)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        var normalized = StorePathGuard.Normalize(destinationPath, pathProbe);
        if (File.Exists(normalized))
        {
            throw new StoreFileAlreadyExistsException(normalized);
        }

        using (var transaction = connection.BeginTransaction())
        {
            var actionId = StoreSchema.InsertAction(
                connection, transaction, actor, "store.backup", "1", null, "accepted", correlationId: null,
                reason: $"SQLite backup snapshot requested as {System.IO.Path.GetFileName(normalized)}.");
            InsertActionTarget(transaction, actionId, "store", Path);
            transaction.Commit();
        }

        try
        {
            // After the online copy, the destination's write-ahead log is checkpointed and
            // truncated, and its journal mode is switched to DELETE. The backup is then a single
            // file, which must pass full validation. On I/O, access or SQLite failure, the partial
            // destination files are deleted.
            using var destination = OpenBackupDestination(normalized);
            connection.BackupDatabase(destination);
            StoreSchema.Execute(destination, null, "PRAGMA wal_checkpoint(TRUNCATE);");
            StoreSchema.Execute(destination, null, "PRAGMA journal_mode=DELETE;");
            StoreFileValidation.ValidateFull(destination);
            return normalized;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            DeleteNewStoreFiles(normalized);
            throw new StoreIoException($"Could not back up store to '{normalized}'.", exception);
        }
    }

    /// <summary>
    /// Records an export action and commits it. The exporter then runs with a callback that demands
    /// record access again inside the transaction it reads the snapshot from.
    /// </summary>
    public void ExportBundle(string directoryPath, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        using (var access = connection.BeginTransaction())
        {
            DemandRecordAccess(access, actor);
            var actionId = StoreSchema.InsertAction(
                connection, access, actor, "store.export", "1", null, "accepted", null, null);
            InsertActionTarget(access, actionId, "store", Path);
            access.Commit();
        }
        StoreExporter.Export(connection, directoryPath,
            authorizeSnapshot: transaction => DemandRecordAccess(transaction, actor));
    }

    /// <summary>
    /// Calling Dispose twice is harmless. The checkpoint folds the write-ahead log into the main
    /// file and truncates it. The finally block disposes the connection and marks the writer
    /// disposed even if the checkpoint throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        try
        {
            StoreSchema.Execute(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
        finally
        {
            connection.Dispose();
            disposed = true;
        }
    }
}
