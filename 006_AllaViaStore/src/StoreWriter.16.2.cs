using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Checks the whole snapshot in memory so that a bad row is rejected before anything is
    /// written. Each failure throws InvalidStoreCommandException.
    /// </summary>
    private static void ValidateSnapshot(IReadOnlyList<(Type Type, RegisterRow Row)> rows)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var definitions = rows.Select(item => item.Row).OfType<CustomFieldDefinitionRevision>()
            .DistinctBy(definition => definition.RevisionId, StringComparer.Ordinal)
            .ToDictionary(definition => definition.RevisionId, StringComparer.Ordinal);
        var allowed = rows.Select(item => item.Row).OfType<CustomFieldAllowedItem>()
            .DistinctBy(item => item.RevisionId, StringComparer.Ordinal)
            .ToDictionary(item => item.RevisionId, StringComparer.Ordinal);
        var contents = rows.Select(item => item.Row).OfType<AttachmentContent>()
            .ToDictionary(content => content.ContentSha256, StringComparer.OrdinalIgnoreCase);
        var gages = rows.Select(item => item.Row).OfType<GageRevision>().ToArray();
        var observations = rows.Select(item => item.Row).OfType<ReadingAttributePair>().ToArray();
        // A null RepeatNumber is its own group, so a reading may have at most one reading-level
        // pair and at most one pair per repeat.
        if (observations.GroupBy(r => (r.ReadingRevisionId, r.RepeatNumber)).Any(group => group.Count() > 1))
        {
            throw new InvalidStoreCommandException("A reading or repeat cannot have duplicate attribute pairs.");
        }

        var readings = rows.Select(item => item.Row).OfType<Reading>().ToLookup(r => r.RevisionId);
        var repeats = rows.Select(item => item.Row).OfType<ReadingRepeat>()
            .Select(r => (r.ReadingRevisionId, r.RepeatNumber)).ToHashSet();
        var points = rows.Select(item => item.Row).OfType<CalibrationPlanPointFreeze>()
            .ToLookup(p => p.RevisionId);
        foreach (var observation in observations)
        {
            ValidateAttributeInput(observation.ToInput());
            if (observation.SupersedesRevisionId is not null)
            {
                throw new InvalidStoreCommandException(
                    "Attribute observations are frozen evidence. Revise the owning calibration instead of correcting an individual pair.");
            }
            // A null repeat number does not match this pattern, so a reading-level pair passes.
            if (observation.RepeatNumber is <= 0)
            {
                throw new InvalidStoreCommandException("An attribute pair repeat number must be positive.");
            }
            // When the reading is not in the snapshot, the repeat and point checks below are
            // skipped for this pair.
            var reading = readings[observation.ReadingRevisionId].FirstOrDefault();
            if (reading is null)
            {
                continue;
            }
            if (observation.RepeatNumber is { } repeatNumber &&
                !repeats.Contains((observation.ReadingRevisionId, repeatNumber)))
            {
                throw new InvalidStoreCommandException("An attribute pair must refer to a recorded repeat.");
            }
            // The point kind is only enforced when the frozen point is in the snapshot.
            var point = points[reading.CalibrationPlanPointRevisionId].FirstOrDefault();
            if (point is not null && point.Kind != TestPointKind.Attribute)
            {
                throw new InvalidStoreCommandException("Attribute observations belong to an attribute point.");
            }
        }

        // Together these three groupings make entity and UUID one-to-one, and tie each human gage
        // id to a single UUID. Skip(1).Any() means more than one distinct value.
        foreach (var entity in gages.GroupBy(gage => gage.EntityId, StringComparer.Ordinal))
        {
            if (entity.Select(gage => gage.GageUuid).Distinct().Skip(1).Any())
            {
                throw new InvalidStoreCommandException($"Gage entity '{entity.Key}' has more than one immutable UUID.");
            }
        }
        foreach (var uuid in gages.GroupBy(gage => gage.GageUuid))
        {
            if (uuid.Select(gage => gage.EntityId).Distinct(StringComparer.Ordinal).Skip(1).Any())
            {
                throw new InvalidStoreCommandException($"Gage UUID '{uuid.Key:D}' identifies more than one gage entity.");
            }
        }
        foreach (var code in gages.GroupBy(gage => gage.HumanGageId, StringComparer.Ordinal))
        {
            if (code.Select(gage => gage.GageUuid).Distinct().Skip(1).Any())
            {
                throw new InvalidStoreCommandException($"Human gage id '{code.Key}' identifies more than one gage UUID.");
            }
        }
        foreach (var (type, row) in rows)
        {
            if (string.IsNullOrWhiteSpace(row.RevisionId) || string.IsNullOrWhiteSpace(row.EntityId) ||
                string.IsNullOrWhiteSpace(row.ExternalKey))
            {
                throw new InvalidStoreCommandException($"{type.Name} identity fields cannot be blank.");
            }
            if (!ids.Add(row.RevisionId))
            {
                throw new InvalidStoreCommandException($"Revision id '{row.RevisionId}' is repeated in the snapshot.");
            }
            switch (row)
            {
                // Convert.ToHexString returns upper-case hex, so the stored hash may use either
                // case.
                case AttachmentContent content when !Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(content.Bytes)).Equals(content.ContentSha256, StringComparison.OrdinalIgnoreCase) || content.ByteLength != content.Bytes.Length:
                    throw new InvalidStoreCommandException($"Attachment content '{content.ExternalKey}' does not match its hash or byte length.");
                case AttachmentRevision attachment when attachment.IsMissing && (attachment.ContentSha256 is not null || attachment.ByteLength is not null || string.IsNullOrWhiteSpace(attachment.MissingReason)):
                    throw new InvalidStoreCommandException($"Missing attachment '{attachment.ExternalKey}' must have no content hash/length and must keep a reason.");
                case AttachmentRevision attachment when !attachment.IsMissing && (string.IsNullOrWhiteSpace(attachment.ContentSha256) || attachment.ByteLength is null):
                    throw new InvalidStoreCommandException($"Present attachment '{attachment.ExternalKey}' requires a content hash and byte length.");
                // This case is only reached by attachments that passed the missing and present
                // rules above. It is skipped when the content row is not in the snapshot.
                case AttachmentRevision attachment when attachment.ContentSha256 is not null && contents.TryGetValue(attachment.ContentSha256, out var content) && attachment.ByteLength != content.ByteLength:
                    throw new InvalidStoreCommandException($"Attachment metadata '{attachment.ExternalKey}' has a byte length different from its content.");
                case AssignmentEvent assignment when assignment.AssigneePersonRevisionId is null && assignment.AssigneeOrganizationRevisionId is null && assignment.AssigneePlaceRevisionId is null:
                    throw new InvalidStoreCommandException("An assignment must name at least one accountable person, organization, or place.");
                case CustomFieldValue value:
                    ValidateCustomFieldValue(value);
                    if (definitions.TryGetValue(value.DefinitionRevisionId, out var definition) && definition.FieldType != value.ValueType)
                    {
                        throw new InvalidStoreCommandException($"Custom field value '{value.ExternalKey}' does not match definition '{definition.ExternalKey}'.");
                    }

                    if (value.ValueType == CustomFieldType.List && value.ListItemRevisionId is not null &&
                        allowed.TryGetValue(value.ListItemRevisionId, out var item) &&
                        item.DefinitionRevisionId != value.DefinitionRevisionId)
                    {
                        throw new InvalidStoreCommandException($"Custom field value '{value.ExternalKey}' uses an item from a different definition.");
                    }
                    break;
                case ScheduleRevision schedule when schedule.Meaning == ScheduleMeaning.Scheduled && schedule.IntervalValue is null && schedule.ManualDueDate is null:
                    throw new InvalidStoreCommandException("A scheduled record requires an interval or a manual due date.");
                // A never-calibrated record must have interval value and unit both set or both
                // null. All due, recurrence and pause fields must stay empty.
                case ScheduleRevision schedule when schedule.Meaning == ScheduleMeaning.NeverCalibrated &&
                    ((schedule.IntervalValue is null) != (schedule.IntervalUnit is null) || schedule.Recurrence is not null || schedule.ManualDueDate is not null || schedule.ManualDueReason is not null || schedule.PauseIntervalValue is not null || schedule.PauseIntervalUnit is not null || schedule.PauseOnComplete):
                    throw new InvalidStoreCommandException("A never-calibrated record may retain its planned interval but cannot carry a due date or recurrence magic value.");
                // Every other meaning must leave all interval, due, pause and skip fields empty.
                case ScheduleRevision schedule when schedule.Meaning is not ScheduleMeaning.Scheduled and not ScheduleMeaning.NeverCalibrated &&
                    (schedule.IntervalValue is not null || schedule.IntervalUnit is not null || schedule.Recurrence is not null || schedule.ManualDueDate is not null || schedule.ManualDueReason is not null || schedule.PauseIntervalValue is not null || schedule.PauseIntervalUnit is not null || schedule.PauseOnComplete || schedule.SkipCalendarRevisionId is not null || schedule.SkipDirection is not null):
                    throw new InvalidStoreCommandException($"Schedule meaning {schedule.Meaning} must not be encoded as interval or due-date magic values.");
                // "D" is the hyphenated 36-character form. The UUID may appear anywhere in the
                // payload, in either case.
                case LabelPayloadRevision label when !label.EncodedValue.Contains(label.GageUuid.ToString("D"), StringComparison.OrdinalIgnoreCase):
                    throw new InvalidStoreCommandException("A label payload must carry the immutable gage UUID as its scan identity.");
                case CertificateNumberRecord certificate when certificate.State == "issued" && certificate.CalibrationRevisionId is null:
                    throw new InvalidStoreCommandException("An issued certificate number must identify its calibration revision.");
                case CertificateNumberRecord certificate when certificate.State == "voided" && string.IsNullOrWhiteSpace(certificate.VoidReason):
                    throw new InvalidStoreCommandException("A voided certificate number must retain its reason.");
                // The states are matched case-sensitively, so "Issued" is rejected.
                case CertificateNumberRecord certificate when certificate.State is not "issued" and not "voided":
                    throw new InvalidStoreCommandException("Certificate number state must be issued or voided.");
            }

            // Enum.IsDefined also rejects cast integers and flag combinations that have no named
            // member.
            foreach (var property in StoreSchema.StoredProperties(type))
            {
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ??
                    property.PropertyType;
                if (!propertyType.IsEnum)
                {
                    continue;
                }

                var value = property.GetValue(row);
                if (value is not null && !Enum.IsDefined(propertyType, value))
                {
                    throw new InvalidStoreCommandException($"{type.Name}.{property.Name} has an undefined value.");
                }
            }
        }
    }

    private static void ValidateImportDescriptor(ImportDescriptor descriptor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptor.SourceSystem);
        ArgumentException.ThrowIfNullOrWhiteSpace(descriptor.MappingVersion);
        // At least one source hash is required, and every hash must be a full SHA-256 value.
        if (!IsSha256(descriptor.ContentSha256) || descriptor.SourceSha256.Count == 0 ||
            descriptor.SourceSha256.Any(pair => !IsSha256(pair.Value)))
        {
            throw new InvalidStoreCommandException("Import source hashes and content hash must be SHA-256 hex strings.");
        }
    }

    private static bool IsSha256(string value)
    {
        // A SHA-256 value is 32 bytes, which is 64 hex characters. Upper- and lower-case digits
        // are both accepted.
        return value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    private static void ValidateActor(ActorSnapshot actor)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (string.IsNullOrWhiteSpace(actor.WindowsSid) || string.IsNullOrWhiteSpace(actor.DisplayName) ||
            string.IsNullOrWhiteSpace(actor.MachineName))
        {
            throw new InvalidStoreCommandException("Every action requires a Windows SID, display name, and machine name snapshot.");
        }
    }

    private static void CommitDomainCommand(SqliteTransaction transaction)
    {
        try
        {
            transaction.Commit();
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            throw new InvalidStoreCommandException("The command violated a protected identity, relationship, or append-only constraint.", exception);
        }
        catch (SqliteException exception)
        {
            throw new StoreIoException("The save could not be confirmed. Keep your changes open and check the saved record before trying again.", exception);
        }
    }

    private static void DeleteNewStoreFiles(string path)
    {
        // The empty suffix is the database file itself. The -wal and -shm files are SQLite's
        // write-ahead-log sidecars.
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            try
            {
                // Errors are swallowed so that one locked or protected file does not stop the
                // others from being deleted. File.Delete does not throw when a file is absent.
                File.Delete(path + suffix);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    private static string Quote(string identifier)
    {
        // Embedded quotes are doubled. For example, a"b becomes "a""b".
        return '"' + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
    }
}
