using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using AllaVia.RegisterIO;
using AllaVia.Serialization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Clears, replaces or records the gage's assignment for this gage revision. A blank or
    /// whitespace display name means "no assignment"; with no prior assignment that writes nothing.
    /// </summary>
    private void AppendAssignment(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        GageRevision gage,
        AssignmentEvent? existing)
    {
        if (input.Assignment is null || string.IsNullOrWhiteSpace(input.Assignment.DisplayName))
        {
            // Nothing to clear, so no closing row is written.
            if (existing is null)
            {
                return;
            }
            // Closing is a copy of the prior event, so its assignee fields carry over.
            // EffectiveThrough ends the day before the new effective date: a change effective on
            // day N closes the old assignment on day N-1.
            var cleared = existing with
            {
                RevisionId = NewRevisionId("assignment"),
                ExternalKey = "UI:ASSIGNMENT:CLEARED:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId,
                SupersedesRevisionId = existing.RevisionId,
                GageRevisionId = gage.RevisionId,
                EffectiveThrough = input.EffectiveOn.AddDays(-1),
                Reason = "Assignment cleared on the gage record.",
            };
            InsertValidatedRow(transaction, commandId, cleared);
            return;
        }

        var selection = input.Assignment;
        string targetType;
        string targetRevisionId;
        // A selected revision id means the user picked an existing person, organization or place.
        // Without one, the name is free text and is treated as a place.
        if (!string.IsNullOrWhiteSpace(selection.RevisionId))
        {
            // A missing target type defaults to place.
            targetType = selection.TargetType ?? "place";
            var existingRevisionId = existing is null ? null : AssignmentRevision(existing);
            // Any type other than the three known ones is rejected before anything is written for
            // the assignment.
            var resolvedRevisionId = targetType switch
            {
                "person" => ResolveSelectedRevision<PersonRevision>(
                    transaction,
                    selection,
                    "person",
                    existing is null,
                    existingRevisionId,
                    static row => row.IsActive)?.RevisionId,
                "organization" => ResolveSelectedRevision<OrganizationRevision>(
                    transaction,
                    selection,
                    "organization",
                    existing is null,
                    existingRevisionId,
                    static row => row.IsActive)?.RevisionId,
                "place" => ResolveSelectedRevision<PlaceRevision>(
                    transaction,
                    selection,
                    "place",
                    existing is null,
                    existingRevisionId,
                    static row => row.IsActive)?.RevisionId,
                _ => throw new InvalidStoreCommandException("The assignment term type is not supported."),
            };
            // If the selection cannot be resolved, the command is rejected instead of writing an
            // assignment with no assignee.
            targetRevisionId = resolvedRevisionId
                ?? throw new InvalidStoreCommandException("The assignment term could not be resolved.");
        }
        else
        {
            targetType = "place";
            // An active place whose label matches under SameLabel is reused, so typing the same
            // name again does not create a second place.
            var place = ReadCurrentRows<PlaceRevision>(transaction)
                .FirstOrDefault(row => row.IsActive && SameLabel(row.DisplayName, selection.DisplayName));
            if (place is null)
            {
                // A new place is created with Kind "assignment". Its entity id is random, so its
                // external key is unique.
                var placeEntityId = "place:" + Guid.NewGuid().ToString("D");
                place = new PlaceRevision
                {
                    RevisionId = NewRevisionId("place"),
                    EntityId = placeEntityId,
                    ExternalKey = "UI:PLACE:" + placeEntityId,
                    DisplayName = selection.DisplayName.Trim(),
                    Kind = "assignment",
                    IsActive = true,
                };
                InsertValidatedRow(transaction, commandId, place);
            }
            targetRevisionId = place.RevisionId;
        }

        // Reusing the prior EntityId and setting SupersedesRevisionId keeps every assignment of a
        // gage on one entity chain. Only the assignee slot matching targetType is filled; the
        // other two stay null.
        var assignment = new AssignmentEvent
        {
            RevisionId = NewRevisionId("assignment"),
            EntityId = existing?.EntityId ?? "assignment:" + gage.GageUuid.ToString("D"),
            ExternalKey = "UI:ASSIGNMENT:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId,
            SupersedesRevisionId = existing?.RevisionId,
            GageRevisionId = gage.RevisionId,
            EffectiveOn = input.EffectiveOn,
            AssigneePersonRevisionId = targetType == "person" ? targetRevisionId : null,
            AssigneeOrganizationRevisionId = targetType == "organization" ? targetRevisionId : null,
            AssigneePlaceRevisionId = targetType == "place" ? targetRevisionId : null,
            SourceKind = "ui_record",
            RawSourceText = selection.DisplayName.Trim(),
            Reason = existing is null ? "Initial assignment" : "Assignment recorded with gage revision",
        };
        InsertValidatedRow(transaction, commandId, assignment);
    }

    /// <summary>
    /// Decides which attachment the new gage revision links to. Order of precedence: a new photo,
    /// then removal of a linked photo, then carrying the existing link forward. A removal request
    /// with no existing link does nothing.
    /// </summary>
    private void AppendPhoto(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        GageRevision gage,
        AttachmentLink? existingLink)
    {
        string? attachmentRevisionId = null;
        if (input.Photo is not null)
        {
            // Photo bytes are stored once per SHA-256. An identical upload reuses the existing
            // content row, and only a new attachment revision is written.
            var contentSha256 = Convert.ToHexString(SHA256.HashData(input.Photo.Bytes));
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT EXISTS(SELECT 1 FROM attachment_content WHERE content_sha256=$hash);";
            _ = command.Parameters.AddWithValue("$hash", contentSha256);
            // EXISTS yields 0 or 1 as an integer, so anything other than 1 means the content is
            // absent.
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 1L)
            {
                var content = new AttachmentContent
                {
                    RevisionId = NewRevisionId("attachment-content"),
                    EntityId = "attachment-content:" + contentSha256,
                    ExternalKey = "UI:ATTACHMENT-CONTENT:" + contentSha256,
                    ContentSha256 = contentSha256,
                    Bytes = input.Photo.Bytes,
                    ByteLength = input.Photo.Bytes.Length,
                };
                InsertValidatedRow(transaction, commandId, content);
            }
            var attachment = new AttachmentRevision
            {
                RevisionId = NewRevisionId("attachment"),
                EntityId = "attachment:" + Guid.NewGuid().ToString("D"),
                ExternalKey = "UI:GAGE-PHOTO:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId,
                ContentSha256 = contentSha256,
                OriginalFilename = input.Photo.OriginalFilename.Trim(),
                MimeType = input.Photo.MimeType.ToLowerInvariant(),
                ByteLength = input.Photo.Bytes.Length,
                Kind = "image",
                Description = "Primary gage photo",
                IsMissing = false,
            };
            InsertValidatedRow(transaction, commandId, attachment);
            attachmentRevisionId = attachment.RevisionId;
        }
        else if (input.RemovePhoto && existingLink is not null)
        {
            // Removal is recorded as a placeholder attachment marked missing rather than by
            // dropping the link. The current record then shows the photo as gone, while earlier
            // revisions still point at the old bytes.
            var removed = new AttachmentRevision
            {
                RevisionId = NewRevisionId("attachment"),
                EntityId = "attachment:" + Guid.NewGuid().ToString("D"),
                ExternalKey = "UI:GAGE-PHOTO-REMOVED:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId,
                OriginalFilename = "removed-photo",
                MimeType = "application/octet-stream",
                Kind = "image",
                Description = "Primary gage photo removed from the current record",
                IsMissing = true,
                MissingReason = "Removed through the gage record UI; prior bytes remain in history.",
            };
            InsertValidatedRow(transaction, commandId, removed);
            attachmentRevisionId = removed.RevisionId;
        }
        else if (existingLink is not null)
        {
            // Even an unchanged photo gets a new link row below, because the link targets a
            // specific gage revision id.
            attachmentRevisionId = existingLink.AttachmentRevisionId;
        }

        if (attachmentRevisionId is null)
        {
            return;
        }

        var link = new AttachmentLink
        {
            RevisionId = NewRevisionId("attachment-link"),
            EntityId = existingLink?.EntityId ?? "gage-photo-link:" + gage.GageUuid.ToString("D"),
            ExternalKey = "UI:GAGE-PHOTO-LINK:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId,
            SupersedesRevisionId = existingLink?.RevisionId,
            AttachmentRevisionId = attachmentRevisionId,
            TargetEntityType = "GageRevision",
            TargetRevisionId = gage.RevisionId,
            Purpose = "gage_photo",
        };
        InsertValidatedRow(transaction, commandId, link);
    }

    /// <summary>
    /// Returns the template revision id for this gage revision, or null when no test points were
    /// submitted. An identical set of points reuses the existing template; any difference writes a
    /// whole new template with all of its points.
    /// </summary>
    private string? AppendTestPointTemplate(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        Guid gageUuid,
        string gageRevisionId,
        string humanGageId,
        string? existingTemplateRevisionId)
    {
        if (input.TestPoints.Count == 0)
        {
            return null;
        }

        if (existingTemplateRevisionId is not null)
        {
            // Existing points are ordered by DisplayOrder, then Name, and compared position by
            // position with the input. Reordering the input therefore counts as a change.
            var existingPoints = ReadCurrentRows<TestPointRevision>(transaction)
                .Where(point => point.TemplateRevisionId == existingTemplateRevisionId)
                .OrderBy(static point => point.DisplayOrder)
                .ThenBy(static point => point.Name, StringComparer.Ordinal)
                .ToArray();
            // A point with no required standards has no lookup entry and yields an empty sequence,
            // which equals an empty request.
            var links = ReadCurrentRows<TestPointRequiredStandard>(transaction)
                .ToLookup(static link => link.TestPointRevisionId);
            if (existingPoints.Length == input.TestPoints.Count &&
                existingPoints
                    .Select((point, index) =>
                    {
                        var requested = input.TestPoints[index];
                        return point.Name == requested.Name.Trim() &&
                            point.Kind == requested.Kind &&
                            point.Unit == Clean(requested.Unit) &&
                            point.DecimalPrecision == requested.DecimalPrecision &&
                            point.Nominal == requested.Nominal &&
                            point.Minimum == requested.Minimum &&
                            point.Maximum == requested.Maximum &&
                            point.LowerTolerance == requested.LowerTolerance &&
                            point.UpperTolerance == requested.UpperTolerance &&
                            point.ToleranceKind == requested.ToleranceKind &&
                            point.Comments == Clean(requested.Comments) &&
                            links[point.RevisionId]
                                .Select(static link => new GageTestPointStandardInput(link.StandardGageUuid, link.RequirementNote))
                                .OrderBy(static link => link.StandardGageUuid)
                                .ThenBy(static link => link.RequirementNote, StringComparer.Ordinal)
                                .SequenceEqual(requested.Standards
                                    .Select(static link => new GageTestPointStandardInput(link.StandardGageUuid, Clean(link.RequirementNote)))
                                    .OrderBy(static link => link.StandardGageUuid)
                                    .ThenBy(static link => link.RequirementNote, StringComparer.Ordinal));
                    })
                    .All(static unchanged => unchanged))
            {
                return existingTemplateRevisionId;
            }
        }

        var template = new TemplateRevision
        {
            RevisionId = NewRevisionId("template"),
            EntityId = "gage-template:" + Guid.NewGuid().ToString("D"),
            ExternalKey = "UI:GAGE-TEMPLATE:" + gageUuid.ToString("D") + ":" + gageRevisionId,
            Name = humanGageId + " calibration points",
            Description = "Calibration points for this gage.",
            IsRetired = false,
        };
        InsertValidatedRow(transaction, commandId, template);

        // Current gage rows are read only when at least one standard is referenced.
        var standardUuids = input.TestPoints
            .SelectMany(static row => row.Standards)
            .Select(static row => row.StandardGageUuid)
            .Distinct()
            .ToHashSet();
        var standards = standardUuids.Count == 0
            ? new Dictionary<Guid, GageRevision>()
            : ReadCurrentRows<GageRevision>(transaction)
                .Where(row => standardUuids.Contains(row.GageUuid))
                .ToDictionary(static row => row.GageUuid);

        for (var index = 0; index < input.TestPoints.Count; index++)
        {
            var requested = input.TestPoints[index];
            // The key uses the zero-based input index, while DisplayOrder is one-based in steps of
            // 10. Example: the third point has key suffix ":2" and DisplayOrder 30.
            var pointKey = gageUuid.ToString("D") + ":" + gageRevisionId + ":" +
                index.ToString(CultureInfo.InvariantCulture);
            var point = new TestPointRevision
            {
                RevisionId = NewRevisionId("test-point"),
                EntityId = "test-point:" + Guid.NewGuid().ToString("D"),
                ExternalKey = "UI:GAGE-TEST-POINT:" + pointKey,
                TemplateRevisionId = template.RevisionId,
                DisplayOrder = (index + 1) * 10,
                Name = requested.Name.Trim(),
                Kind = requested.Kind,
                Unit = Clean(requested.Unit),
                DecimalPrecision = requested.DecimalPrecision,
                Nominal = requested.Nominal,
                Minimum = requested.Minimum,
                Maximum = requested.Maximum,
                LowerTolerance = requested.LowerTolerance,
                UpperTolerance = requested.UpperTolerance,
                ToleranceKind = requested.ToleranceKind,
                Comments = Clean(requested.Comments),
            };
            InsertValidatedRow(transaction, commandId, point);

            // Only the first entry per standard gage is kept, so the uuid-based external key is
            // never repeated within a point.
            foreach (var standard in requested.Standards.DistinctBy(static row => row.StandardGageUuid))
            {
                // Each standard must be a current gage flagged as a reference standard. Otherwise
                // the command is rejected after the template and earlier points have already been
                // inserted in this transaction.
                if (!standards.TryGetValue(standard.StandardGageUuid, out var standardGage) ||
                    !standardGage.IsReferenceStandard)
                {
                    throw new InvalidStoreCommandException(
                        "Test point '" + requested.Name + "' references a gage that is not a current reference standard.");
                }
                var requiredStandard = new TestPointRequiredStandard
                {
                    RevisionId = NewRevisionId("test-point-standard"),
                    EntityId = "test-point-standard:" + Guid.NewGuid().ToString("D"),
                    ExternalKey = "UI:GAGE-TEST-POINT-STANDARD:" + pointKey + ":" + standard.StandardGageUuid.ToString("D"),
                    TestPointRevisionId = point.RevisionId,
                    StandardGageUuid = standard.StandardGageUuid,
                    RequirementNote = Clean(standard.RequirementNote),
                };
                InsertValidatedRow(transaction, commandId, requiredStandard);
            }
        }
        return template.RevisionId;
    }

    private void AppendProcedures(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        GageRevision gage)
    {
        // All procedure revisions are loaded, not only current ones, so a gage can link to an
        // older revision that is still on file.
        var procedures = ReadRows<ProcedureRevision>(transaction, false)
            .ToDictionary(static row => row.RevisionId, StringComparer.Ordinal);
        // One link is made per procedure revision per gage revision. A repeated request for the
        // same revision is skipped, including its Purpose.
        var linkedRevisionIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var requested in input.Procedures)
        {
            ProcedureRevision? procedure;
            if (!string.IsNullOrWhiteSpace(requested.RevisionId))
            {
                if (!procedures.TryGetValue(requested.RevisionId, out procedure))
                {
                    throw new InvalidStoreCommandException(
                        "Procedure revision '" + requested.RevisionId + "' no longer exists.");
                }
            }
            else
            {
                var procedureIdentity = Clean(requested.ProcedureIdentity);
                var revisionCode = Clean(requested.RevisionCode);
                var title = Clean(requested.Title);
                // A null text becomes empty and is then rejected by the check below.
                var text = requested.Text ?? string.Empty;
                var mediaType = Clean(requested.MediaType) ?? "text/plain";
                if (procedureIdentity is null || revisionCode is null || title is null || string.IsNullOrWhiteSpace(text))
                {
                    throw new InvalidStoreCommandException(
                        "A new procedure needs an identifier, revision, title, and procedure text.");
                }
                // Only these two media types are accepted. The default applies when none is given.
                if (mediaType is not ("text/plain" or "text/markdown"))
                {
                    throw new InvalidStoreCommandException("Procedure text must be plain text or Markdown.");
                }
                // Text is stored as UTF-8 bytes under its SHA-256, so identical procedure text
                // shares one content row.
                var contentSha256 = EnsureTextContent(transaction, commandId, text);
                procedure = new ProcedureRevision
                {
                    RevisionId = NewRevisionId("procedure"),
                    EntityId = "procedure:" + Guid.NewGuid().ToString("D"),
                    ExternalKey = "UI:PROCEDURE:" + procedureIdentity + ":" + revisionCode + ":" + Guid.NewGuid().ToString("N"),
                    ProcedureIdentity = procedureIdentity,
                    RevisionCode = revisionCode,
                    Title = title,
                    EffectiveDate = input.EffectiveOn,
                    MediaType = mediaType,
                    FrozenContentSha256 = contentSha256,
                };
                InsertValidatedRow(transaction, commandId, procedure);
                procedures.Add(procedure.RevisionId, procedure);
            }

            if (linkedRevisionIds.Add(procedure.RevisionId))
            {
                var link = new GageProcedureLink
                {
                    RevisionId = NewRevisionId("gage-procedure"),
                    EntityId = "gage-procedure:" + Guid.NewGuid().ToString("D"),
                    ExternalKey = "UI:GAGE-PROCEDURE:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId + ":" + procedure.RevisionId,
                    GageRevisionId = gage.RevisionId,
                    ProcedureRevisionId = procedure.RevisionId,
                    Purpose = Clean(requested.Purpose),
                };
                InsertValidatedRow(transaction, commandId, link);
            }
        }
    }

    private string EnsureTextContent(SqliteTransaction transaction, string commandId, string value) =>
        EnsureInstructionContent(transaction, commandId, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the bytes, inserting a content row only when none
    /// exists for that hash.
    /// </summary>
    private string EnsureInstructionContent(SqliteTransaction transaction, string commandId, byte[] bytes)
    {
        var contentSha256 = Convert.ToHexString(SHA256.HashData(bytes));
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM attachment_content WHERE content_sha256=$hash);";
        _ = command.Parameters.AddWithValue("$hash", contentSha256);
        if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1L)
        {
            return contentSha256;
        }
        var content = new AttachmentContent
        {
            RevisionId = NewRevisionId("attachment-content"),
            EntityId = "attachment-content:" + contentSha256,
            ExternalKey = "UI:ATTACHMENT-CONTENT:" + contentSha256,
            ContentSha256 = contentSha256,
            Bytes = bytes,
            ByteLength = bytes.Length,
        };
        InsertValidatedRow(transaction, commandId, content);
        return contentSha256;
    }

    private void AppendCustomFields(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        GageRevision gage)
    {
        // Definitions from all revisions are used to check a field's saved definition id. Only
        // current definitions are used to match a new name.
        var definitions = ReadRows<CustomFieldDefinitionRevision>(transaction, false)
            .ToDictionary(static row => row.RevisionId, StringComparer.Ordinal);
        var currentDefinitions = ReadCurrentRows<CustomFieldDefinitionRevision>(transaction);
        var allowedItems = ReadRows<CustomFieldAllowedItem>(transaction, false)
            .ToDictionary(static row => row.RevisionId, StringComparer.Ordinal);
        // Names must be unique within one command, ignoring case, and at most 160 characters after
        // Clean.
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in input.CustomFields)
        {
            var name = Clean(field.Name);
            if (name is null || name.Length > 160 || !seenNames.Add(name))
            {
                throw new InvalidStoreCommandException(
                    "Each shop field needs a unique name no longer than 160 characters.");
            }

            CustomFieldDefinitionRevision? definition;
            if (!string.IsNullOrWhiteSpace(field.DefinitionRevisionId))
            {
                // A saved definition must still target gages, keep the same value type and still
                // carry a label matching the submitted name.
                if (!definitions.TryGetValue(field.DefinitionRevisionId, out definition) ||
                    !StringComparer.Ordinal.Equals(definition.TargetEntityType, "gage") ||
                    definition.FieldType != field.FieldType ||
                    !SameLabel(definition.Name, name))
                {
                    throw new InvalidStoreCommandException(
                        "Shop field '" + name + "' no longer matches its saved definition.");
                }
            }
            else
            {
                // An unnamed-definition field reuses an active gage definition with a matching
                // label. The reused definition keeps its own unit rather than the submitted one.
                var match = currentDefinitions.FirstOrDefault(row =>
                    !row.IsRetired &&
                    StringComparer.Ordinal.Equals(row.TargetEntityType, "gage") &&
                    SameLabel(row.Name, name));
                if (match is not null && match.FieldType != field.FieldType)
                {
                    throw new InvalidStoreCommandException(
                        "Shop field '" + name + "' already exists with a different value type.");
                }
                definition = match ?? new CustomFieldDefinitionRevision
                {
                    RevisionId = NewRevisionId("custom-field"),
                    EntityId = "custom-field:" + Guid.NewGuid().ToString("D"),
                    ExternalKey = "UI:CUSTOM-FIELD:" + Guid.NewGuid().ToString("N"),
                    TargetEntityType = "gage",
                    Name = name,
                    FieldType = field.FieldType,
                    Unit = Clean(field.Unit),
                    IsRequired = false,
                    IsRetired = false,
                };
                if (match is null)
                {
                    InsertValidatedRow(transaction, commandId, definition);
                    definitions.Add(definition.RevisionId, definition);
                }
            }

            // A list value must be a saved item that belongs to this field's definition.
            if (field.FieldType == CustomFieldType.List &&
                (field.ListItemRevisionId is null ||
                 !allowedItems.TryGetValue(field.ListItemRevisionId, out var allowedItem) ||
                 !StringComparer.Ordinal.Equals(allowedItem.DefinitionRevisionId, definition.RevisionId)))
            {
                throw new InvalidStoreCommandException(
                    "Shop field '" + name + "' needs a value from its saved list.");
            }

            // Only the value slot for the field's type is kept; the others are stored as null.
            var value = new CustomFieldValue
            {
                RevisionId = NewRevisionId("custom-value"),
                EntityId = "custom-value:" + Guid.NewGuid().ToString("D"),
                ExternalKey = "UI:CUSTOM-VALUE:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId + ":" + definition.RevisionId,
                DefinitionRevisionId = definition.RevisionId,
                TargetRevisionId = gage.RevisionId,
                ValueType = field.FieldType,
                TextValue = field.FieldType == CustomFieldType.Text ? field.TextValue : null,
                NumberValue = field.FieldType == CustomFieldType.Number ? field.NumberValue : null,
                DateValue = field.FieldType == CustomFieldType.Date ? field.DateValue : null,
                ListItemRevisionId = field.FieldType == CustomFieldType.List ? field.ListItemRevisionId : null,
                BooleanValue = field.FieldType == CustomFieldType.Boolean ? field.BooleanValue : null,
            };
            InsertValidatedRow(transaction, commandId, value);
        }
    }

    /// <summary>
    /// Each row is validated on its own before insertion. A row that fails validation is never
    /// inserted.
    /// </summary>
    private void InsertValidatedRow<T>(SqliteTransaction transaction, string commandId, T row)
        where T : RegisterRow
    {
        ValidateSnapshot([(typeof(T), row)]);
        InsertRow(transaction, commandId, typeof(T), row, false);
    }

    private IReadOnlyList<T> ReadCurrentRows<T>(SqliteTransaction transaction)
        where T : RegisterRow =>
        ReadRows<T>(transaction, true);
}
