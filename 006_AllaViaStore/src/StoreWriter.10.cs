/*
 * Appends new revision rows for one gage save inside a caller-supplied SQLite transaction,
 * covering the gage's assignment, primary photo, calibration test-point template, linked
 * procedures and shop-defined field values. Each Append method takes the transaction, the command
 * id and the new GageRevision, and where there is history it also takes the prior row it replaces.
 * New rows point back through SupersedesRevisionId and keep the prior EntityId. Prior rows are
 * never updated in place. All inserts go through InsertValidatedRow, and stored bytes are shared
 * by their SHA-256 hash.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Writes the assignment event for the new gage revision, or writes a closing event when the
    /// assignment was cleared. With no prior event and no selection, nothing is written.
    /// </summary>
    private void AppendAssignment(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        GageRevision gage,
        AssignmentEvent? existing)
    {
        // A blank display name counts the same as no selection at all.
        if (input.Assignment is null || string.IsNullOrWhiteSpace(input.Assignment.DisplayName))
        {
            if (existing is null)
            {
                return;
            }

            // The closing row copies every field of the prior event, assignee included, and ends
            // it the day before the new effective date. For example, a save effective on day N
            // records the old assignment as lasting through day N-1.
            var closing = existing with
            {
                RevisionId = NewRevisionId("assignment"),
                ExternalKey = $"UI:ASSIGNMENT:CLEARED:{gage.GageUuid:D}:{gage.RevisionId}",
                SupersedesRevisionId = existing.RevisionId,
                GageRevisionId = gage.RevisionId,
                EffectiveThrough = input.EffectiveOn.AddDays(-1),
                Reason = "Assignment cleared on the gage record."
            };
            InsertValidatedRow(transaction, commandId, closing);
            return;
        }

        var selection = input.Assignment;
        string targetType;
        string targetRevisionId;
        // A selection that carries a RevisionId picks a row that already exists. Without one, the
        // display name is treated as free text and matched to a place.
        if (!string.IsNullOrWhiteSpace(selection.RevisionId))
        {
            // A missing TargetType means the selection is a place.
            targetType = selection.TargetType ?? "place";
            var existingTarget = existing is null ? null : AssignmentRevision(existing);
            // An unsupported type and a selection that resolves to null both throw, so
            // targetRevisionId is always set once this statement completes.
            targetRevisionId = (targetType switch
            {
                "person" => ResolveSelectedRevision<PersonRevision>(
                    transaction, selection, "person", existing is null, existingTarget, row => row.IsActive)?.RevisionId,
                "organization" => ResolveSelectedRevision<OrganizationRevision>(
                    transaction, selection, "organization", existing is null, existingTarget, row => row.IsActive)?.RevisionId,
                "place" => ResolveSelectedRevision<PlaceRevision>(
                    transaction, selection, "place", existing is null, existingTarget, row => row.IsActive)?.RevisionId,
                _ => throw new InvalidStoreCommandException("The assignment term type is not supported.")
            }) ?? throw new InvalidStoreCommandException("The assignment term could not be resolved.");
        }
        else
        {
            // Free-text entries always resolve to a place. An active place whose name matches
            // under SameLabel is reused; otherwise a new place of kind "assignment" is created
            // inside the same transaction.
            targetType = "place";
            var place = ReadCurrentRows<PlaceRevision>(transaction)
                .FirstOrDefault(row => row.IsActive && SameLabel(row.DisplayName, selection.DisplayName));
            if (place is null)
            {
                var placeId = $"place:{Guid.NewGuid():D}";
                place = new PlaceRevision
                {
                    RevisionId = NewRevisionId("place"),
                    EntityId = placeId,
                    ExternalKey = $"UI:PLACE:{placeId}",
                    DisplayName = selection.DisplayName.Trim(),
                    Kind = "assignment",
                    IsActive = true
                };
                InsertValidatedRow(transaction, commandId, place);
            }

            targetRevisionId = place.RevisionId;
        }

        // Reusing the prior EntityId and superseding its revision keeps every assignment of this
        // gage on one history chain. Exactly one of the three assignee columns is filled, chosen
        // by targetType.
        var assignment = new AssignmentEvent
        {
            RevisionId = NewRevisionId("assignment"),
            EntityId = existing?.EntityId ?? $"assignment:{gage.GageUuid:D}",
            ExternalKey = $"UI:ASSIGNMENT:{gage.GageUuid:D}:{gage.RevisionId}",
            SupersedesRevisionId = existing?.RevisionId,
            GageRevisionId = gage.RevisionId,
            EffectiveOn = input.EffectiveOn,
            AssigneePersonRevisionId = targetType == "person" ? targetRevisionId : null,
            AssigneeOrganizationRevisionId = targetType == "organization" ? targetRevisionId : null,
            AssigneePlaceRevisionId = targetType == "place" ? targetRevisionId : null,
            SourceKind = "ui_record",
            RawSourceText = selection.DisplayName.Trim(),
            Reason = existing is null ? "Initial assignment" : "Assignment recorded with gage revision"
        };
        InsertValidatedRow(transaction, commandId, assignment);
    }

    /// <summary>
    /// Records the photo state for the new gage revision. In order of precedence, this is a newly
    /// uploaded photo, an explicit removal, or the existing photo carried forward. When none of
    /// these applies, no link is written.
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
            // The hex SHA-256 of the bytes is the content key, so identical uploads share one
            // attachment_content row.
            var hash = Convert.ToHexString(SHA256.HashData(input.Photo.Bytes));
            using(var exists = connection.CreateCommand())
            {
                exists.Transaction = transaction;
                exists.CommandText = "SELECT EXISTS(SELECT 1 FROM attachment_content WHERE content_sha256=$hash);";
                exists.Parameters.AddWithValue("$hash", hash);
                // Bytes are inserted only when no content row already has this hash. A new
                // AttachmentRevision is still written on every upload, even when the bytes match
                // earlier content.
                if (Convert.ToInt64(exists.ExecuteScalar(), CultureInfo.InvariantCulture) != 1)
                {
                    var content = new AttachmentContent
                    {
                        RevisionId = NewRevisionId("attachment-content"),
                        EntityId = $"attachment-content:{hash}",
                        ExternalKey = $"UI:ATTACHMENT-CONTENT:{hash}",
                        ContentSha256 = hash,
                        Bytes = input.Photo.Bytes,
                        ByteLength = input.Photo.Bytes.Length
                    };
                    InsertValidatedRow(transaction, commandId, content);
                }
            }

            var attachment = new AttachmentRevision
            {
                RevisionId = NewRevisionId("attachment"),
                EntityId = $"attachment:{Guid.NewGuid():D}",
                ExternalKey = $"UI:GAGE-PHOTO:{gage.GageUuid:D}:{gage.RevisionId}",
                ContentSha256 = hash,
                OriginalFilename = input.Photo.OriginalFilename.Trim(),
                MimeType = input.Photo.MimeType.ToLowerInvariant(),
                ByteLength = input.Photo.Bytes.LongLength,
                Kind = "image",
                Description = "Primary gage photo",
                IsMissing = false
            };
            InsertValidatedRow(transaction, commandId, attachment);
            attachmentRevisionId = attachment.RevisionId;
        }
        else if (input.RemovePhoto && existingLink is not null)
        {
            var attachment = new AttachmentRevision
            {
                RevisionId = NewRevisionId("attachment"),
                EntityId = $"attachment:{Guid.NewGuid():D}",
                ExternalKey = $"UI:GAGE-PHOTO-REMOVED:{gage.GageUuid:D}:{gage.RevisionId}",
                OriginalFilename = "removed-photo",
                MimeType = "application/octet-stream",
                Kind = "image",
                Description = "Primary gage photo removed from the current record",
                IsMissing = true,
                MissingReason = "Removed through the gage record UI; prior bytes remain in history."
            };
            InsertValidatedRow(transaction, commandId, attachment);
            attachmentRevisionId = attachment.RevisionId;
        }
        else if (existingLink is not null)
        {
            attachmentRevisionId = existingLink.AttachmentRevisionId;
        }

        if (attachmentRevisionId is null)
        {
            return;
        }

        // A new link revision is written on every save that has a photo, because the link targets
        // this specific gage revision id.
        var link = new AttachmentLink
        {
            RevisionId = NewRevisionId("attachment-link"),
            EntityId = existingLink?.EntityId ?? $"gage-photo-link:{gage.GageUuid:D}",
            ExternalKey = $"UI:GAGE-PHOTO-LINK:{gage.GageUuid:D}:{gage.RevisionId}",
            SupersedesRevisionId = existingLink?.RevisionId,
            AttachmentRevisionId = attachmentRevisionId,
            TargetEntityType = nameof(GageRevision),
            TargetRevisionId = gage.RevisionId,
            Purpose = "gage_photo"
        };
        InsertValidatedRow(transaction, commandId, link);
    }

    /// <summary>
    /// Returns the template revision id for the new gage revision. An empty test-point list returns
    /// null, even when an older template existed. An unchanged list returns the existing id, and
    /// any change builds a whole new template.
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
            // Existing points are put in display order, with ties broken by ordinal name, so they
            // can be compared by position with the requested list.
            var existingPoints = ReadCurrentRows<TestPointRevision>(transaction)
                .Where(point => point.TemplateRevisionId == existingTemplateRevisionId)
                .OrderBy(point => point.DisplayOrder)
                .ThenBy(point => point.Name, StringComparer.Ordinal)
                .ToArray();
            var existingLinks = ReadCurrentRows<TestPointRequiredStandard>(transaction)
                .ToLookup(link => link.TestPointRevisionId);
            // The list counts as unchanged only if the counts match and every position agrees on
            // all point fields and on its set of required standards. The standard sets are sorted
            // by gage uuid and then by note, so their order in the input does not matter.
            if (existingPoints.Length == input.TestPoints.Count &&
                existingPoints.Select((point, index) =>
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
                        existingLinks[point.RevisionId]
                            .Select(link => new GageTestPointStandardInput(link.StandardGageUuid, link.RequirementNote))
                            .OrderBy(link => link.StandardGageUuid)
                            .ThenBy(link => link.RequirementNote, StringComparer.Ordinal)
                            .SequenceEqual(requested.Standards
                                .Select(link => new GageTestPointStandardInput(link.StandardGageUuid, Clean(link.RequirementNote)))
                                .OrderBy(link => link.StandardGageUuid)
                                .ThenBy(link => link.RequirementNote, StringComparer.Ordinal));
                }).All(unchanged => unchanged))
            {
                return existingTemplateRevisionId;
            }
        }

        // Any difference creates a fresh template entity rather than a new revision of the old
        // one, and every point is rewritten under it.
        var template = new TemplateRevision
        {
            RevisionId = NewRevisionId("template"),
            EntityId = $"gage-template:{Guid.NewGuid():D}",
            ExternalKey = $"UI:GAGE-TEMPLATE:{gageUuid:D}:{gageRevisionId}",
            Name = $"{humanGageId} calibration points",
            Description = "Calibration points for this gage.",
            IsRetired = false
        };
        InsertValidatedRow(transaction, commandId, template);

        // All referenced standard gages are loaded in one pass. The lookup is skipped when no
        // point names a standard.
        var standardUuids = input.TestPoints
            .SelectMany(row => row.Standards)
            .Select(row => row.StandardGageUuid)
            .Distinct()
            .ToHashSet();
        var standardsByUuid = standardUuids.Count == 0
            ? new Dictionary<Guid, GageRevision>()
            : ReadCurrentRows<GageRevision>(transaction)
                .Where(row => standardUuids.Contains(row.GageUuid))
                .ToDictionary(row => row.GageUuid);
        // DisplayOrder advances in steps of 10, so indexes 0, 1 and 2 become 10, 20 and 30. The
        // index also makes each point's ExternalKey unique within this gage revision.
        for (var i = 0; i < input.TestPoints.Count; i++)
        {
            var requested = input.TestPoints[i];
            var point = new TestPointRevision
            {
                RevisionId = NewRevisionId("test-point"),
                EntityId = $"test-point:{Guid.NewGuid():D}",
                ExternalKey = $"UI:GAGE-TEST-POINT:{gageUuid:D}:{gageRevisionId}:{i.ToString(CultureInfo.InvariantCulture)}",
                TemplateRevisionId = template.RevisionId,
                DisplayOrder = (i + 1) * 10,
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
                Comments = Clean(requested.Comments)
            };
            InsertValidatedRow(transaction, commandId, point);
            // A standard listed twice for the same point produces one link, taken from the first
            // entry.
            foreach (var standardInput in requested.Standards.DistinctBy(row => row.StandardGageUuid))
            {
                // The standard must be among the loaded gages and flagged IsReferenceStandard.
                // Otherwise the throw stops the loop after the template and earlier points have
                // already been inserted in the transaction.
                if (!standardsByUuid.TryGetValue(standardInput.StandardGageUuid, out var standard) ||
                    !standard.IsReferenceStandard)
                {
                    throw new InvalidStoreCommandException(
                        $"Test point '{requested.Name}' references a gage that is not a current reference standard.");
                }

                var link = new TestPointRequiredStandard
                {
                    RevisionId = NewRevisionId("test-point-standard"),
                    EntityId = $"test-point-standard:{Guid.NewGuid():D}",
                    ExternalKey =
                        $"UI:GAGE-TEST-POINT-STANDARD:{gageUuid:D}:{gageRevisionId}:" +
                        $"{i.ToString(CultureInfo.InvariantCulture)}:{standardInput.StandardGageUuid:D}",
                    TestPointRevisionId = point.RevisionId,
                    StandardGageUuid = standardInput.StandardGageUuid,
                    RequirementNote = Clean(standardInput.RequirementNote)
                };
                InsertValidatedRow(transaction, commandId, link);
            }
        }

        return template.RevisionId;
    }

    /// <summary>
    /// Links each requested procedure to the new gage revision. A request either names an existing
    /// procedure revision or supplies the fields for a new procedure, which is created first.
    /// </summary>
    private void AppendProcedures(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        GageRevision gage)
    {
        // The lookup covers any procedure revision by id, not only current ones, so a link can pin
        // an older revision.
        var existingProcedures = ReadRows<ProcedureRevision>(transaction, false)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var alreadyLinked = new HashSet<string>(StringComparer.Ordinal);
        foreach (var requested in input.Procedures)
        {
            ProcedureRevision procedure;
            if (!string.IsNullOrWhiteSpace(requested.RevisionId))
            {
                if (!existingProcedures.TryGetValue(requested.RevisionId, out procedure!))
                {
                    throw new InvalidStoreCommandException($"Procedure revision '{requested.RevisionId}' no longer exists.");
                }
            }
            else
            {
                var identity = Clean(requested.ProcedureIdentity);
                var code = Clean(requested.RevisionCode);
                var title = Clean(requested.Title);
                // A null Text becomes an empty string, so the whitespace check below treats
                // missing text as absent.
                var text = requested.Text ?? string.Empty;
                var mediaType = Clean(requested.MediaType) ?? "text/plain";
                if (identity is null || code is null || title is null || string.IsNullOrWhiteSpace(text))
                {
                    throw new InvalidStoreCommandException("A new procedure needs an identifier, revision, title, and procedure text.");
                }

                // Only plain text and Markdown are accepted. A blank media type defaults to
                // text/plain.
                if (mediaType is not ("text/plain" or "text/markdown"))
                {
                    throw new InvalidStoreCommandException("Procedure text must be plain text or Markdown.");
                }

                // The procedure text is stored once as UTF-8 content, and the procedure freezes
                // that content's hash.
                var content = EnsureTextContent(transaction, commandId, text);
                procedure = new ProcedureRevision
                {
                    RevisionId = NewRevisionId("procedure"),
                    EntityId = $"procedure:{Guid.NewGuid():D}",
                    ExternalKey = $"UI:PROCEDURE:{identity}:{code}:{Guid.NewGuid():N}",
                    ProcedureIdentity = identity,
                    RevisionCode = code,
                    Title = title,
                    EffectiveDate = input.EffectiveOn,
                    MediaType = mediaType,
                    FrozenContentSha256 = content
                };
                InsertValidatedRow(transaction, commandId, procedure);
                // Keeps the lookup in step with rows inserted during this call.
                existingProcedures.Add(procedure.RevisionId, procedure);
            }

            // A procedure that appears more than once gets one link. The Purpose from its first
            // occurrence is the one kept.
            if (!alreadyLinked.Add(procedure.RevisionId))
            {
                continue;
            }

            var link = new GageProcedureLink
            {
                RevisionId = NewRevisionId("gage-procedure"),
                EntityId = $"gage-procedure:{Guid.NewGuid():D}",
                ExternalKey = $"UI:GAGE-PROCEDURE:{gage.GageUuid:D}:{gage.RevisionId}:{procedure.RevisionId}",
                GageRevisionId = gage.RevisionId,
                ProcedureRevisionId = procedure.RevisionId,
                Purpose = Clean(requested.Purpose)
            };
            InsertValidatedRow(transaction, commandId, link);
        }
    }

    /// <summary>
    /// Encodes the text as UTF-8 and stores it through the shared content path. It returns the hex
    /// hash.
    /// </summary>
    private string EnsureTextContent(SqliteTransaction transaction, string commandId, string value) =>
        EnsureInstructionContent(transaction, commandId, Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// Returns the uppercase hex SHA-256 of the bytes and inserts a content row only when none
    /// exists for that hash. Repeated calls with equal bytes therefore add nothing.
    /// </summary>
    private string EnsureInstructionContent(SqliteTransaction transaction, string commandId, byte[] bytes)
    {
        var hash = Convert.ToHexString(SHA256.HashData(bytes));
        using var exists = connection.CreateCommand();
        exists.Transaction = transaction;
        exists.CommandText = "SELECT EXISTS(SELECT 1 FROM attachment_content WHERE content_sha256=$hash);";
        exists.Parameters.AddWithValue("$hash", hash);
        if (Convert.ToInt64(exists.ExecuteScalar(), CultureInfo.InvariantCulture) == 1)
        {
            return hash;
        }

        var content = new AttachmentContent
        {
            RevisionId = NewRevisionId("attachment-content"),
            EntityId = $"attachment-content:{hash}",
            ExternalKey = $"UI:ATTACHMENT-CONTENT:{hash}",
            ContentSha256 = hash,
            Bytes = bytes,
            ByteLength = bytes.Length
        };
        InsertValidatedRow(transaction, commandId, content);
        return hash;
    }

    /// <summary>
    /// Writes one value row per submitted shop field on the new gage revision. It resolves or
    /// creates each field's definition and checks list choices along the way.
    /// </summary>
    private void AppendCustomFields(
        SqliteTransaction transaction,
        string commandId,
        GageRecordInput input,
        GageRevision gage)
    {
        // Three views are loaded up front: definitions by revision id across all revisions, the
        // current definitions for matching by name, and allowed list items by revision id.
        var definitions = ReadRows<CustomFieldDefinitionRevision>(transaction, false)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var currentDefinitions = ReadCurrentRows<CustomFieldDefinitionRevision>(transaction);
        var allowedItems = ReadRows<CustomFieldAllowedItem>(transaction, false)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // Names are compared case-insensitively, so "Bore" and "bore" in one submission count as a
        // duplicate and throw.
        var submittedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var requested in input.CustomFields)
        {
            var name = Clean(requested.Name);
            if (name is null || name.Length > 160 || !submittedNames.Add(name))
            {
                throw new InvalidStoreCommandException(
                    "Each shop field needs a unique name no longer than 160 characters.");
            }

            CustomFieldDefinitionRevision definition;
            // When a definition revision is named, it must still target gages, keep the requested
            // field type and match the name under SameLabel.
            if (!string.IsNullOrWhiteSpace(requested.DefinitionRevisionId))
            {
                if (!definitions.TryGetValue(requested.DefinitionRevisionId, out definition!) ||
                    !StringComparer.Ordinal.Equals(definition.TargetEntityType, "gage") ||
                    definition.FieldType != requested.FieldType ||
                    !SameLabel(definition.Name, name))
                {
                    throw new InvalidStoreCommandException($"Shop field '{name}' no longer matches its saved definition.");
                }
            }
            else
            {
                // Without a revision id, a current non-retired gage definition with the same label
                // is reused. A different value type throws rather than being changed.
                var current = currentDefinitions.FirstOrDefault(row =>
                    !row.IsRetired && StringComparer.Ordinal.Equals(row.TargetEntityType, "gage") &&
                    SameLabel(row.Name, name));
                if (current is not null && current.FieldType != requested.FieldType)
                {
                    throw new InvalidStoreCommandException(
                        $"Shop field '{name}' already exists with a different value type.");
                }

                // A reused definition keeps its stored Unit, and the requested Unit applies only
                // when a new definition is created.
                definition = current ?? new CustomFieldDefinitionRevision
                {
                    RevisionId = NewRevisionId("custom-field"),
                    EntityId = $"custom-field:{Guid.NewGuid():D}",
                    ExternalKey = $"UI:CUSTOM-FIELD:{Guid.NewGuid():N}",
                    TargetEntityType = "gage",
                    Name = name,
                    FieldType = requested.FieldType,
                    Unit = Clean(requested.Unit),
                    IsRequired = false,
                    IsRetired = false
                };
                if (current is null)
                {
                    InsertValidatedRow(transaction, commandId, definition);
                    definitions.Add(definition.RevisionId, definition);
                }
            }

            CustomFieldAllowedItem? selectedItem = null;
            // A list field must name an allowed item that belongs to this exact definition
            // revision. An item from another revision of the same field is rejected.
            if (requested.FieldType == CustomFieldType.List &&
                (requested.ListItemRevisionId is null ||
                 !allowedItems.TryGetValue(requested.ListItemRevisionId, out selectedItem) ||
                 !StringComparer.Ordinal.Equals(selectedItem.DefinitionRevisionId, definition.RevisionId)))
            {
                throw new InvalidStoreCommandException(
                    $"Shop field '{name}' needs a value from its saved list.");
            }

            // Only the value column matching the field type is filled, and the rest stay null. The
            // ExternalKey combines the gage revision and the definition revision, one value per
            // field per save.
            var value = new CustomFieldValue
            {
                RevisionId = NewRevisionId("custom-value"),
                EntityId = $"custom-value:{Guid.NewGuid():D}",
                ExternalKey =
                    $"UI:CUSTOM-VALUE:{gage.GageUuid:D}:{gage.RevisionId}:{definition.RevisionId}",
                DefinitionRevisionId = definition.RevisionId,
                TargetRevisionId = gage.RevisionId,
                ValueType = requested.FieldType,
                TextValue = requested.FieldType == CustomFieldType.Text ? requested.TextValue : null,
                NumberValue = requested.FieldType == CustomFieldType.Number ? requested.NumberValue : null,
                DateValue = requested.FieldType == CustomFieldType.Date ? requested.DateValue : null,
                ListItemRevisionId = requested.FieldType == CustomFieldType.List ? requested.ListItemRevisionId : null,
                BooleanValue = requested.FieldType == CustomFieldType.Boolean ? requested.BooleanValue : null
            };
            InsertValidatedRow(transaction, commandId, value);
        }
    }

    /// <summary>
    /// Every Append method inserts through this helper. It validates a one-row snapshot of the row
    /// under its static type before inserting it under the same command id.
    /// </summary>
    private void InsertValidatedRow<T>(SqliteTransaction transaction, string commandId, T row)
        where T : RegisterRow
    {
        ValidateSnapshot([(typeof(T), row)]);
        InsertRow(transaction, commandId, typeof(T), row, false);
    }

    /// <summary>
    /// Shorthand for ReadRows with the flag set to true. The procedure and shop-field paths call
    /// ReadRows with false when they resolve revision ids sent by the client.
    /// </summary>
    private IReadOnlyList<T> ReadCurrentRows<T>(SqliteTransaction transaction)
        where T : RegisterRow => ReadRows<T>(transaction, true);

}
