/*
 * Checks and writes register rows inside SQLite transactions. ValidateSnapshot rejects a set of
 * typed rows when revision ids repeat, when gage UUIDs, entity ids and human ids disagree, when
 * attachments, custom fields, schedules, label payloads or certificate numbers break their rules,
 * or when attribute pairs do not fit their reading, repeat and point. SaveToolKit checks the actor
 * and input, then opens a transaction. It returns the earlier result for a repeated request, or
 * checks the expected revision and the name and inserts an action, the kit revision, its target
 * and one member row per gage. CommitDomainCommand then commits and turns SQLite failures into
 * store exceptions.
 */
using System.Data;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Linq.Expressions;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Each row arrives with the table type it belongs to, and the type's name is used in error
    /// messages. The lookups built first let checks on one row consult other rows in the same
    /// snapshot. A check against a row absent from the snapshot is skipped rather than failed.
    /// </summary>
    private static void ValidateSnapshot(params IReadOnlyList<(Type Table, RegisterRow Row)> rows)
    {
        var revisionIds = new HashSet<string>(StringComparer.Ordinal);
        var definitions = rows.Select(item => item.Row).OfType<CustomFieldDefinitionRevision>()
            .DistinctBy(definition => definition.RevisionId, StringComparer.Ordinal)
            .ToDictionary(definition => definition.RevisionId, StringComparer.Ordinal);
        var listItems = rows.Select(item => item.Row).OfType<CustomFieldAllowedItem>()
            .DistinctBy(item => item.RevisionId, StringComparer.Ordinal)
            .ToDictionary(item => item.RevisionId, StringComparer.Ordinal);
        var contents = rows.Select(item => item.Row).OfType<AttachmentContent>()
            .ToDictionary(content => content.ContentSha256, StringComparer.OrdinalIgnoreCase);
        var gageRevisions = rows.Select(item => item.Row).OfType<GageRevision>().ToArray();
        var attributePairs = rows.Select(item => item.Row).OfType<ReadingAttributePair>().ToArray();
        // RepeatNumber is nullable, so null is its own key: a reading may have at most one pair
        // without a repeat and at most one pair per numbered repeat.
        if (attributePairs.GroupBy(r => (r.ReadingRevisionId, r.RepeatNumber)).Any(group => group.Count() > 1))
        {
            throw new InvalidStoreCommandException("A reading or repeat cannot have duplicate attribute pairs.");
        }
        var readingsById = rows.Select(item => item.Row).OfType<Reading>().ToLookup(r => r.RevisionId);
        var repeats = rows.Select(item => item.Row).OfType<ReadingRepeat>()
            .Select(r => (r.ReadingRevisionId, r.RepeatNumber)).ToHashSet();
        var pointsById = rows.Select(item => item.Row).OfType<CalibrationPlanPointFreeze>()
            .ToLookup(p => p.RevisionId);
        foreach (var pair in attributePairs)
        {
            ValidateAttributeInput(pair.ToInput());
            if (pair.SupersedesRevisionId is not null)
            {
                throw new InvalidStoreCommandException(
                    "Attribute observations are frozen evidence. Revise the owning calibration instead of correcting an individual pair.");
            }
            // The pattern `is < 1` does not match null, so a pair without a repeat number passes
            // this check; 0 or -3 are rejected.
            if (pair.RepeatNumber is < 1) throw new InvalidStoreCommandException("An attribute pair repeat number must be positive.");
            var reading = readingsById[pair.ReadingRevisionId].FirstOrDefault();
            // A pair whose reading is not in this snapshot skips the repeat and point checks
            // below.
            if (reading is null) continue;
            if (pair.RepeatNumber is int repeat && !repeats.Contains((pair.ReadingRevisionId, repeat)))
            {
                throw new InvalidStoreCommandException("An attribute pair must refer to a recorded repeat.");
            }
            // If the frozen plan point is not in the snapshot, the kind check is skipped.
            var point = pointsById[reading.CalibrationPlanPointRevisionId].FirstOrDefault();
            if (point is not null && point.Kind != TestPointKind.Attribute)
            {
                throw new InvalidStoreCommandException("Attribute observations belong to an attribute point.");
            }
        }

        foreach (var identity in gageRevisions.GroupBy(g => g.EntityId, StringComparer.Ordinal))
        {
            // Skip(1).Any() is true exactly when there are at least two distinct values. For
            // example, one entity with revisions carrying UUIDs A, A and B is rejected.
            if (identity.Select(g => g.GageUuid).Distinct().Skip(1).Any())
            {
                throw new InvalidStoreCommandException($"Gage entity '{identity.Key}' has more than one immutable UUID.");
            }
        }
        // The reverse direction: one UUID may not be shared by two entity ids, so UUID and entity
        // id stay one-to-one across revisions.
        foreach (var identity in gageRevisions.GroupBy(g => g.GageUuid))
        {
            if (identity.Select(g => g.EntityId).Distinct(StringComparer.Ordinal).Skip(1).Any())
            {
                throw new InvalidStoreCommandException($"Gage record number '{identity.Key:D}' matches more than one gage.");
            }
        }
        foreach (var identity in gageRevisions.GroupBy(g => g.HumanGageId, StringComparer.Ordinal))
        {
            if (identity.Select(g => g.GageUuid).Distinct().Skip(1).Any())
            {
                throw new InvalidStoreCommandException($"Human gage id '{identity.Key}' identifies more than one gage UUID.");
            }
        }
        foreach (var (table, row) in rows)
        {
            if (string.IsNullOrWhiteSpace(row.RevisionId) || string.IsNullOrWhiteSpace(row.EntityId) ||
                string.IsNullOrWhiteSpace(row.ExternalKey))
            {
                throw new InvalidStoreCommandException($"{table.Name} identity fields cannot be blank.");
            }
            // HashSet.Add returns false on a second occurrence, so the first repeated revision id
            // across all tables stops the import.
            if (!revisionIds.Add(row.RevisionId)) throw new InvalidStoreCommandException($"Revision id '{row.RevisionId}' is repeated in the snapshot.");
            // Case clauses are tried in order, and a failed when condition falls through to the
            // next clause. Only the CustomFieldValue clause has no condition, so every value row
            // runs its checks. Rows of other types, or rows that meet no condition, pass
            // untouched.
            switch (row)
            {
                // Convert.ToHexString yields uppercase hex, and the comparison ignores case, so a
                // stored lowercase hash of the same bytes still matches. The stored length must
                // also equal the actual byte count.
                case AttachmentContent content when !Convert.ToHexString(SHA256.HashData(content.Bytes))
                        .Equals(content.ContentSha256, StringComparison.OrdinalIgnoreCase) || content.ByteLength != content.Bytes.Length:
                    throw new InvalidStoreCommandException($"Attachment content '{content.ExternalKey}' does not match its hash or byte length.");
                case AttachmentRevision attachment when attachment.IsMissing && (
                        attachment.ContentSha256 is not null || attachment.ByteLength is not null ||
                        string.IsNullOrWhiteSpace(attachment.MissingReason)):
                    throw new InvalidStoreCommandException($"Missing attachment '{attachment.ExternalKey}' must have no content hash/length and must keep a reason.");
                case AttachmentRevision attachment when !attachment.IsMissing &&
                        (string.IsNullOrWhiteSpace(attachment.ContentSha256) || attachment.ByteLength is null):
                    throw new InvalidStoreCommandException($"Present attachment '{attachment.ExternalKey}' requires a content hash and byte length.");
                // Only reached for attachments that passed the missing/present rules above; a hash
                // with no matching content row in the snapshot is not checked here.
                case AttachmentRevision attachment when attachment.ContentSha256 is not null &&
                        contents.TryGetValue(attachment.ContentSha256, out var metadataContent) &&
                        attachment.ByteLength != metadataContent.ByteLength:
                    throw new InvalidStoreCommandException($"Attachment metadata '{attachment.ExternalKey}' has a byte length different from its content.");
                case AssignmentEvent assignment when assignment.AssigneePersonRevisionId is null &&
                        assignment.AssigneeOrganizationRevisionId is null &&
                        assignment.AssigneePlaceRevisionId is null:
                    throw new InvalidStoreCommandException("An assignment must name at least one accountable person, organization, or place.");
                case CustomFieldValue value:
                    ValidateCustomFieldValue(value);
                    // The type is compared only when the definition is in the snapshot.
                    if (definitions.TryGetValue(value.DefinitionRevisionId, out var definition) && definition.FieldType != value.ValueType)
                    {
                        throw new InvalidStoreCommandException(
                            $"Custom field value '{value.ExternalKey}' does not match definition '{definition.ExternalKey}'.");
                    }
                    // A list value may point at an item only from its own definition; items not in
                    // the snapshot are not checked.
                    if (value.ValueType == CustomFieldType.List && value.ListItemRevisionId is not null &&
                        listItems.TryGetValue(value.ListItemRevisionId, out var item) &&
                        item.DefinitionRevisionId != value.DefinitionRevisionId)
                    {
                        throw new InvalidStoreCommandException(
                            $"Custom field value '{value.ExternalKey}' uses an item from a different definition.");
                    }
                    break;
                // A calendar schedule needs at least one way to compute a due date: an interval
                // value or a manual due date.
                case ScheduleRevision due when due.Meaning == ScheduleMeaning.Scheduled &&
                        due.IntervalValue is null && due.ManualDueDate is null:
                    throw new InvalidStoreCommandException("A scheduled record requires an interval or a manual due date.");
                // The != between two null tests acts as exclusive-or: the interval value and unit
                // must be both present or both absent. A value of 12 with no unit is rejected, as
                // is a unit alone.
                case ScheduleRevision neverCalibrated when neverCalibrated.Meaning == ScheduleMeaning.NeverCalibrated &&
                        ((neverCalibrated.IntervalValue is null) != (neverCalibrated.IntervalUnit is null) ||
                         neverCalibrated.Recurrence is not null || neverCalibrated.ManualDueDate is not null ||
                         neverCalibrated.ManualDueReason is not null || neverCalibrated.PauseIntervalValue is not null ||
                         neverCalibrated.PauseIntervalUnit is not null || neverCalibrated.PauseOnComplete):
                    throw new InvalidStoreCommandException("A never-calibrated record may retain its planned interval but cannot carry a due date or recurrence magic value.");
                // Every other meaning must leave all interval, due-date, pause and skip fields
                // empty, so the meaning itself carries the state.
                case ScheduleRevision nonCalendar when nonCalendar.Meaning != ScheduleMeaning.Scheduled &&
                        nonCalendar.Meaning != ScheduleMeaning.NeverCalibrated &&
                        (nonCalendar.IntervalValue is not null || nonCalendar.IntervalUnit is not null ||
                         nonCalendar.Recurrence is not null || nonCalendar.ManualDueDate is not null ||
                         nonCalendar.ManualDueReason is not null || nonCalendar.PauseIntervalValue is not null ||
                         nonCalendar.PauseIntervalUnit is not null || nonCalendar.PauseOnComplete ||
                         nonCalendar.SkipCalendarRevisionId is not null || nonCalendar.SkipDirection is not null):
                    throw new InvalidStoreCommandException(
                        $"Schedule meaning {nonCalendar.Meaning} must not be encoded as interval or due-date magic values.");
                // The "D" format is the hyphenated 36-character form, and matching ignores case,
                // so an uppercase UUID inside a longer payload string is accepted.
                case LabelPayloadRevision payload when !payload.EncodedValue.Contains(payload.GageUuid.ToString("D"), StringComparison.OrdinalIgnoreCase):
                    throw new InvalidStoreCommandException("A label payload must carry the immutable gage UUID as its scan identity.");
                // State is compared as exact lowercase strings; "Issued" falls through to the last
                // clause and is rejected as an unknown state.
                case CertificateNumberRecord certificate when certificate.State == "issued" && certificate.CalibrationRevisionId is null:
                    throw new InvalidStoreCommandException("An issued certificate number must identify its calibration revision.");
                case CertificateNumberRecord certificate when certificate.State == "voided" && string.IsNullOrWhiteSpace(certificate.VoidReason):
                    throw new InvalidStoreCommandException("A voided certificate number must retain its reason.");
                case CertificateNumberRecord certificate when certificate.State is not ("issued" or "voided"):
                    throw new InvalidStoreCommandException("Certificate number state must be issued or voided.");
            }
            // Enum.IsDefined catches values cast from integers that no member declares, such as
            // (SomeEnum)99; nullable enums are unwrapped first and null values are skipped.
            foreach (var property in StoreSchema.StoredProperties(table))
            {
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                if (type.IsEnum && property.GetValue(row) is { } value && !Enum.IsDefined(type, value))
                {
                    throw new InvalidStoreCommandException($"{table.Name}.{property.Name} has an undefined value.");
                }
            }
        }
    }
    /// <summary>
    /// The descriptor must have at least one source hash, and every source hash as well as the
    /// content hash must pass IsSha256.
    /// </summary>
    private static void ValidateImportDescriptor(ImportDescriptor descriptor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptor.SourceSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptor.MappingVersion);
        if (!IsSha256(descriptor.ContentSha256) || descriptor.SourceSha256.Count == 0 ||
            descriptor.SourceSha256.Any(pair => !IsSha256(pair.Value)))
        {
            throw new InvalidStoreCommandException("Import source hashes and content hash must be SHA-256 hex strings.");
        }
    }

    /// <summary>
    /// Exactly 64 hex characters of either case: 32 bytes written as two digits each. A
    /// 40-character hex string fails on length.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    private static void ValidateActor(ActorSnapshot actor)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // All three snapshot fields are stored on every recorded action, so none may be blank.
        if (string.IsNullOrWhiteSpace(actor.WindowsSid) || string.IsNullOrWhiteSpace(actor.DisplayName) ||
            string.IsNullOrWhiteSpace(actor.MachineName))
        {
            throw new InvalidStoreCommandException("Every action requires a Windows SID, display name, and machine name snapshot.");
        }
    }

    /// <summary>
    /// Error code 19 is SQLite's constraint-violation code, reported as a rejected command; any
    /// other SQLite failure during commit leaves the outcome uncertain, hence the message asking
    /// the user to check before retrying.
    /// </summary>
    private static void CommitDomainCommand(SqliteTransaction transaction)
    {
        try { transaction.Commit(); }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new InvalidStoreCommandException(
                "The command violated a protected identity, relationship, or append-only constraint.", exception);
        }
        catch (SqliteException exception)
        {
            throw new StoreIoException(
                "The save could not be confirmed. Keep your changes open and check the saved record before trying again.",
                exception);
        }
    }

    /// <summary>
    /// Removes the database file and its write-ahead-log and shared-memory side files; access and
    /// I/O errors are ignored so that each remaining file is still attempted.
    /// </summary>
    private static void DeleteNewStoreFiles(string path)
    {
        foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
        {
            try { File.Delete(path + suffix); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Wraps an SQL identifier in double quotes and doubles any embedded quote, so a"b becomes
    /// "a""b".
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Returns the stored kit revision, either newly inserted or the one an identical earlier
    /// request produced.
    /// </summary>
    public ToolKitRevision SaveToolKit(ToolKitInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // The name limit is checked before trimming, so leading or trailing spaces count toward
        // the 160 characters. The Distinct count rejects a gage listed twice.
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 160 ||
            input.Name.Any(char.IsControl) || input.Description?.Length > 2000 || input.GageUuids is null ||
            input.GageUuids.Any(g => g == Guid.Empty) || input.GageUuids.Distinct().Count() != input.GageUuids.Count)
        {
            throw new InvalidStoreCommandException(
                "Give the kit a name (up to 160 characters) and include each saved gage only once.");
        }
        // Passing deferred: false takes the write lock when the transaction starts, so the reads
        // and checks below see the same state the inserts will be written into.
        using var transaction = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(transaction, actor, false);
        // The revision id comes only from the request id, so a retried request maps to the same
        // row. For example, a request id in D form becomes tool-kit: followed by that GUID text.
        var id = "tool-kit:" + input.RequestId.ToString("D");
        // The whole input is serialized, including the expected revision and the retired flag, so
        // a retry that changes any field gets a different value and is rejected below.
        var requestHash = AccessPasswords.Subject(JsonSerializer.Serialize(input));
        var revisions = ReadRows<ToolKitRevision>(transaction, false);
        var existing = revisions.SingleOrDefault(k => k.RevisionId == id);
        if (existing is not null)
        {
            if (existing.RequestHash != requestHash || existing.RecorderWindowsSid != actor.WindowsSid ||
                existing.RecorderMachineName != actor.MachineName || existing.RecorderAccountRevisionId != actor.AccountRevisionId)
            {
                throw new InvalidStoreCommandException("This kit request already saved different details or a different recorder. Reload the kit before editing.");
            }
            // An identical retry returns the stored row without writing a second action.
            return existing;
        }
        // A null expected revision means a new kit; a non-null one must name a stored revision.
        ToolKitRevision? previous = input.ExpectedRevisionId is null
            ? null
            : revisions.SingleOrDefault(k => k.RevisionId == input.ExpectedRevisionId) ??
              throw new InvalidStoreCommandException("The saved kit version is missing. Reload the kits before saving.");
        // Optimistic check: if some revision already supersedes the one being edited, another save
        // happened first.
        if (previous is not null && revisions.Any(k => k.SupersedesRevisionId == previous.RevisionId))
        {
            throw new InvalidStoreCommandException("This kit changed while you were editing. Reload it before saving.");
        }
        var name = input.Name.Trim();
        // Names are unique, ignoring case, only among current kits that are not retired. The kit
        // being edited is excluded by entity id, and archiving skips the check.
        if (!input.IsRetired && ReadCurrentRows<ToolKitRevision>(transaction)
            .Any(k => !k.IsRetired && k.EntityId != previous?.EntityId &&
                StringComparer.OrdinalIgnoreCase.Equals(k.Name, name)))
        {
            throw new InvalidStoreCommandException("Another kit already has this name. Edit that kit or choose a different name.");
        }
        // Gages are keyed by UUID so members can be resolved to their entity id below.
        var gages = ReadCurrentRows<GageRevision>(transaction).ToDictionary(g => g.GageUuid);
        if (input.GageUuids.Any(uuid => !gages.ContainsKey(uuid)))
        {
            throw new InvalidStoreCommandException("A gage in this kit is missing. Reload the gage list before saving.");
        }
        // A new kit takes its own revision id as entity id and external key; an edit keeps the
        // entity id and key of the previous revision and records what it supersedes.
        var row = new ToolKitRevision
        {
            RevisionId = id,
            EntityId = previous?.EntityId ?? id,
            ExternalKey = previous?.ExternalKey ?? id,
            SupersedesRevisionId = previous?.RevisionId,
            Name = name,
            Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim(),
            IsRetired = input.IsRetired,
            RequestHash = requestHash,
            RecorderWindowsSid = actor.WindowsSid,
            RecorderMachineName = actor.MachineName,
            RecorderAccountRevisionId = actor.AccountRevisionId,
        };
        // Action names follow this order: archive whenever the input retires the kit, otherwise
        // create for a new kit, restore when the previous revision was retired, and save
        // otherwise.
        var actionRevision = StoreSchema.InsertAction(connection, transaction, actor,
            input.IsRetired ? "tool-kit.archive" : previous is null ? "tool-kit.create" : previous.IsRetired ? "tool-kit.restore" : "tool-kit.save",
            "1", null, "accepted", row.Name, input.RequestId.ToString("D"), null);
        InsertValidatedRow(transaction, actionRevision, row);
        InsertActionTarget(transaction, actionRevision, nameof(ToolKitRevision), row.EntityId, id);
        // Members get ids derived from the kit revision and their position, such as the kit id
        // followed by :member:0, and Sequence keeps the input order.
        for (var index = 0; index < input.GageUuids.Count; index++)
        {
            var gage = gages[input.GageUuids[index]];
            var memberId = id + ":member:" + index;
            InsertValidatedRow(transaction, actionRevision, new ToolKitMember
            {
                RevisionId = memberId,
                EntityId = memberId,
                ExternalKey = memberId,
                KitRevisionId = id,
                GageEntityId = gage.EntityId,
                GageUuid = gage.GageUuid,
                Sequence = index,
            });
        }
        // Nothing is visible to other readers until this commit succeeds; on failure the using
        // declaration disposes the uncommitted transaction.
        CommitDomainCommand(transaction);
        return row;
    }
}
