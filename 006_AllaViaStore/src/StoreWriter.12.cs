/*
 * Writes new revision rows for instructions, calibration file changes and the designated reminder
 * sender, and checks or holds restricted-use releases, all inside SQLite transactions on the
 * shared connection. The public writes open a transaction, check the actor's access, record an
 * action whose command id tags every inserted row and target, and commit through
 * CommitDomainCommand. A change inserts a new row whose SupersedesRevisionId names the row it
 * replaces. A row counts as current when no other row supersedes it. File edits share
 * AppendRecordFiles, which relinks, renames or removes existing files and stores new content once
 * per SHA-256 hash.
 */
using System.Buffers.Binary;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    // Procedures are records too. Content edits preserve the stable entity
    // and frozen calibration evidence while creating a new revision.
    public ProcedureWriteResult SaveProcedure(ProcedureRecordInput input, ActorSnapshot actor,
        ProcedureDocumentInput? document = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // The request id becomes the revision id, the external key and, for a new instruction, the
        // entity id, so an empty Guid would make every such request share one identity. Lengths
        // are checked before trimming, so surrounding whitespace counts toward the 160, 80 and 500
        // limits.
        if (input.RequestId == Guid.Empty
            || string.IsNullOrWhiteSpace(input.ProcedureIdentity) || input.ProcedureIdentity.Length > 160
            || string.IsNullOrWhiteSpace(input.RevisionCode) || input.RevisionCode.Length > 80
            || string.IsNullOrWhiteSpace(input.Title) || input.Title.Length > 500)
        {
            throw new InvalidStoreCommandException("An instruction needs an ID (160 characters), revision (80), and title (500).");
        }
        if (input.ContentKind is not ("text" or "document"))
            throw new InvalidStoreCommandException("Choose written text or a document for this instruction.");
        if (input.ContentKind == "text" && (document is not null || string.IsNullOrWhiteSpace(input.Text) || input.Text.Length > 250_000))
            throw new InvalidStoreCommandException("Written instructions need text (up to 250,000 characters), not a document upload.");
        if (input.ContentKind == "text" && input.MediaType is not ("text/plain" or "text/markdown"))
            throw new InvalidStoreCommandException("Written instructions must be plain text or Markdown.");
        // A document instruction accepts null or empty text; its content comes from an upload or
        // from the revision it edits.
        if (input.ContentKind == "document" && !string.IsNullOrEmpty(input.Text))
            throw new InvalidStoreCommandException("A document instruction cannot also replace its content with text.");
        if (document is not null)
            AttachmentIntake.Validate(document.Filename, document.MediaType, document.Bytes);
        // Comparisons of nullable dates are false when either side is null, so a missing
        // retirement date passes here, and a missing effective date is judged below once the
        // edited revision is known.
        if (input.EffectiveDate == DateOnly.MinValue || input.RetiredDate < input.EffectiveDate)
            throw new InvalidStoreCommandException("Enter an effective date; a retirement date cannot precede it.");
        // An edit must supply both EntityId and ExpectedRevisionId and a new instruction must
        // supply neither; supplying only one of them is rejected.
        if ((input.EntityId is null) != (input.ExpectedRevisionId is null) || input.EntityId?.Length > 250)
            throw new InvalidStoreCommandException("An edited instruction must name its entity and expected saved revision.");

        // All reads, checks and inserts below share this transaction, and leaving without
        // CommitDomainCommand disposes it without committing, so a thrown validation error writes
        // nothing.
        using var t = connection.BeginTransaction();
        DemandRecordAccess(t, actor, false);
        // Reads every saved revision, including superseded ones, because replay detection and the
        // current-row calculation both need the full history.
        var existing = ReadRows<ProcedureRevision>(t);
        var revisionId = "procedure-ui:" + input.RequestId.ToString("D");
        var entityId = input.EntityId ?? "procedure:" + input.RequestId.ToString("D");
        // This row may already be superseded; whether it is still the latest revision is checked
        // after the replay test. For a new instruction ExpectedRevisionId is null, so no row
        // matches.
        var current = existing.SingleOrDefault(row => row.RevisionId == input.ExpectedRevisionId && row.EntityId == entityId);
        // An effective date may be left empty only when editing a revision that has none itself; a
        // new instruction, or an edit of a dated revision, must keep a date.
        if (input.EffectiveDate is null && (current is null || current.EffectiveDate is not null))
            throw new InvalidStoreCommandException("Enter an effective date. A known instruction date cannot be removed.");
        // Without an upload, a document instruction must edit a revision whose media type is not
        // text, so the lookups of current below cannot be null.
        if (input.ContentKind == "document" && document is null
            && (current is null || current.MediaType is ("text/plain" or "text/markdown")))
            throw new InvalidStoreCommandException("Choose a document before saving this instruction.");
        // An upload hashes its bytes, a document edit without an upload carries over the frozen
        // hash of the revision it edits, and a text instruction hashes the UTF-8 bytes of its
        // text, so "abc" hashes three bytes.
        var hash = document is not null
            ? Convert.ToHexString(SHA256.HashData(document.Bytes))
            : input.ContentKind == "document" ? current!.FrozenContentSha256
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input.Text!)));
        var mediaType = document?.MediaType ?? (input.ContentKind == "document" ? current!.MediaType : input.MediaType);

        var candidate = new ProcedureRevision
        {
            RevisionId = revisionId,
            EntityId = entityId,
            ExternalKey = "UI:PROCEDURE:" + input.RequestId.ToString("D"),
            SupersedesRevisionId = input.ExpectedRevisionId,
            ProcedureIdentity = input.ProcedureIdentity.Trim(),
            RevisionCode = input.RevisionCode.Trim(),
            Title = input.Title.Trim(),
            MediaType = mediaType,
            EffectiveDate = input.EffectiveDate,
            RetiredDate = input.RetiredDate,
            FrozenContentSha256 = hash
        };
        // A repeated RequestId yields the same revision id, so a resend returns the earlier result
        // without writing, but only when every field of the rebuilt candidate equals the saved
        // row. Here the created flag comes only from whether the input named an entity.
        var replay = existing.SingleOrDefault(row => row.RevisionId == revisionId);
        if (replay is not null)
        {
            if (replay != candidate) throw new InvalidStoreCommandException("This save request was already used for different instruction content.");
            return new ProcedureWriteResult(entityId, revisionId, input.EntityId is null);
        }

        // Collects every revision id that some row supersedes; the rows left out of this set are
        // the current head of each entity's chain.
        var superseded = existing.Where(row => row.SupersedesRevisionId is not null)
            .Select(row => row.SupersedesRevisionId!).ToHashSet(StringComparer.Ordinal);
        var current2 = existing.Where(row => !superseded.Contains(row.RevisionId)).ToArray();
        // SingleOrDefault throws if one entity has two current rows, so a branched chain stops the
        // save instead of picking one head.
        var currentForEntity = current2.SingleOrDefault(row => row.EntityId == entityId);
        // The revision the editor opened must still be the head. For example, if A was opened and
        // another save added B superseding A, the head is B, not A, and the save is refused.
        if (input.EntityId is not null && (currentForEntity is null || currentForEntity.RevisionId != input.ExpectedRevisionId))
            throw new InvalidStoreCommandException("This instruction changed after you opened it. Keep your draft and reload the library before saving.");
        // Replacing text needs StoreReader to accept the current revision's saved text as
        // editable. A new instruction has no current row and skips the check.
        if (input.ContentKind == "text" && currentForEntity is not null
            && !StoreReader.HasEditableProcedureText(connection, currentForEntity, t))
            throw new InvalidStoreCommandException("This instruction's original text cannot be safely edited. Its saved content has not been replaced.");
        // The kept document is copied into Stream.Null, so its bytes are discarded, and an
        // exception from the copy aborts the save before any insert.
        if (input.ContentKind == "document" && document is null)
            StoreReader.CopyProcedureDocument(connection, t, entityId, current!.RevisionId, Stream.Null);
        // Instruction IDs must be unique among other entities' current rows, compared ordinal
        // case-insensitively after trimming, so "CAL-01 " on another instruction blocks "cal-01".
        if (current2.Any(row => row.EntityId != entityId
            && StringComparer.OrdinalIgnoreCase.Equals(row.ProcedureIdentity.Trim(), candidate.ProcedureIdentity)))
            throw new InvalidStoreCommandException("That instruction ID already exists. Select it to revise it, or enter a different ID.");
        // The action is logged as a create when the entity has no current head and as a revise
        // otherwise, and its id tags the content and revision rows below.
        var commandId = StoreSchema.InsertAction(connection, t, actor, currentForEntity is null ? "procedure.create" : "procedure.revise",
            "1", null, "accepted", "Saved an instruction. Existing gage links and calibration freezes are unchanged.",
            input.RequestId.ToString("D"), null);
        // Only new bytes or new text are stored; a document edit without an upload stores nothing
        // new and keeps the carried-over hash.
        if (document is not null) EnsureInstructionContent(t, commandId, document.Bytes);
        else if (input.ContentKind == "text") EnsureTextContent(t, commandId, input.Text!);
        InsertValidatedRow(t, commandId, candidate);
        CommitDomainCommand(t);
        return new ProcedureWriteResult(entityId, revisionId, currentForEntity is null);
    }

    /// <summary>
    /// Returns the command id of the recorded action so the caller can refer to this save.
    /// </summary>
    public string SaveCalibrationFiles(string calibrationRevisionId, RecordFileChanges changes, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        using var t = connection.BeginTransaction();
        DemandRecordAccess(t, actor, false);
        // Only a current, unsuperseded calibration revision is accepted; a stale id from an
        // already revised record is rejected.
        var calibration = ReadCurrentRows<CalibrationRevision>(t).SingleOrDefault(row => row.RevisionId == calibrationRevisionId)
            ?? throw new InvalidStoreCommandException("This calibration changed. Reopen it before saving files.");
        if (calibration.State == CalibrationState.Completed)
        {
            // A completed calibration's files may be saved here only when the shop has no access
            // policy row or its mode is "open".
            var shopAccess = ReadCurrentRows<AccessPolicyRevision>(t).SingleOrDefault();
            if (shopAccess is not null && shopAccess.Mode != "open")
                throw new InvalidStoreCommandException("Completed calibration files require Manager approval. Use Save in the calibration record to review files and details together.");
        }
        var commandId = StoreSchema.InsertAction(connection, t, actor, "calibration.files", "1", null,
            "accepted", "Calibration files saved; calibration results are unchanged.", null, null);
        // Old and new target are the same revision, so existing links are rewritten only when a
        // file is removed or renamed.
        AppendRecordFiles(t, commandId, "CalibrationRevision", calibration.RevisionId, calibration.RevisionId, changes);
        InsertActionTarget(t, commandId, "CalibrationRevision", calibration.EntityId, calibration.RevisionId);
        // Single throws if the calibration's gage revision is absent, which aborts the save after
        // the files were staged in the transaction.
        var gage = ReadRows<GageRevision>(t).Single(row => row.RevisionId == calibration.GageRevisionId);
        InsertActionTarget(t, commandId, "GageRevision", gage.EntityId, gage.RevisionId);
        CommitDomainCommand(t);
        return commandId;
    }

    /// <summary>
    /// Rewrites the file links of oldRevision onto newRevision and adds new files. Links whose
    /// purpose is external_documents are left on the old revision.
    /// </summary>
    private void AppendRecordFiles(SqliteTransaction transaction, string commandId,
        string targetType, string? oldRevision, string newRevision, RecordFileChanges? changes)
    {
        // All current links on every target are kept to test, for a resent intake file, whether
        // its attachment is still linked anywhere.
        var currentLinks = ReadCurrentRows<AttachmentLink>(transaction);
        var links = currentLinks
            .Where(link => link.TargetRevisionId == oldRevision && link.Purpose != "external_documents")
            .ToArray();
        var renames = changes?.Rename ?? [];
        if (changes is not null)
        {
            // ExpectedVersion must match the version computed from the record's current links, so
            // a change to the files after the editor opened them rejects the whole save.
            if (!StringComparer.Ordinal.Equals(changes.ExpectedVersion, AttachmentIntake.Version(links)))
                throw new InvalidStoreCommandException("The record's files changed. Reopen Files before saving; your received drafts are retained.");
            // The limit is 104,857,600 bytes, which is 100 × 1024 × 1024: ten files of exactly 10
            // MiB pass, and one more byte fails. Repeated intake ids in one save are also
            // rejected.
            if (changes.Add.Count > 10 || changes.Add.Sum(file => file.Bytes.LongLength) > 104_857_600
                || changes.Add.Select(file => file.Id).Distinct().Count() != changes.Add.Count)
                throw new InvalidStoreCommandException("Save at most 10 files / 100 MB at once.");
            // Remove and rename targets are link revision ids, not attachment ids, and each must
            // belong to this record's current links.
            if (changes.Remove.Any(targetId => !links.Any(link => link.RevisionId == targetId)))
                throw new InvalidStoreCommandException("A file selected for removal does not belong to this record.");
            if (renames.Select(change => change.LinkId).Distinct().Count() != renames.Count
                || renames.Any(change => changes.Remove.Contains(change.LinkId) || links.All(link => link.RevisionId != change.LinkId)))
                throw new InvalidStoreCommandException("Choose a current file on this record to rename, without also removing it.");
        }
        foreach (var link in links)
        {
            var remove = changes?.Remove.Contains(link.RevisionId) == true;
            var rename = renames.SingleOrDefault(change => change.LinkId == link.RevisionId);
            string attachmentRevision = link.AttachmentRevisionId;
            // Renaming to the unchanged filename creates no new attachment revision, so the link
            // is rewritten only if it moves or is removed.
            if (rename is not null)
            {
                var attachment = ReadRows<AttachmentRevision>(transaction).Single(row => row.RevisionId == attachmentRevision);
                // The new filename is checked against the attachment's stored MIME type, so a
                // rename cannot change the kind of file.
                AttachmentIntake.ValidateFilename(rename.Filename, attachment.MimeType);
                if (rename.Filename != attachment.OriginalFilename)
                {
                    attachmentRevision = NewRevisionId("attachment");
                    InsertValidatedRow(transaction, commandId, attachment with
                    {
                        RevisionId = attachmentRevision,
                        ExternalKey = "UI:FILE-RENAME:" + attachmentRevision,
                        SupersedesRevisionId = attachment.RevisionId,
                        OriginalFilename = rename.Filename
                    });
                }
            }
            // Removal does not delete a link; it writes a superseding link with purpose "removed",
            // which keeps the file's history.
            if (oldRevision != newRevision || remove || attachmentRevision != link.AttachmentRevisionId)
            {
                var linkRevision = NewRevisionId("attachment-link");
                InsertValidatedRow(transaction, commandId, link with
                {
                    RevisionId = linkRevision,
                    ExternalKey = "UI:FILE-LINK:" + linkRevision,
                    SupersedesRevisionId = link.RevisionId,
                    AttachmentRevisionId = attachmentRevision,
                    TargetRevisionId = newRevision,
                    Purpose = remove ? "removed" : link.Purpose
                });
            }
        }
        foreach (var file in changes?.Add ?? [])
        {
            if (file.Id == Guid.Empty) throw new InvalidStoreCommandException("An attachment must have a stable intake identity.");
            var mime = AttachmentIntake.Validate(file.Filename, file.MimeType, file.Bytes);
            var hash = Convert.ToHexString(SHA256.HashData(file.Bytes));
            var entityId = "intake-file:" + file.Id.ToString("D");
            // A resent intake id is skipped when its hash and filename match and its attachment is
            // still currently linked; any other reuse of the id is refused.
            var existing = ReadCurrentRows<AttachmentRevision>(transaction).SingleOrDefault(row => row.EntityId == entityId);
            if (existing is not null)
            {
                if (existing.ContentSha256 != hash || existing.OriginalFilename != file.Filename
                    || !currentLinks.Any(link => link.AttachmentRevisionId == existing.RevisionId))
                    throw new InvalidStoreCommandException("This intake identity was already used for different content or another record.");
                continue;
            }
            using var hasContent = connection.CreateCommand();
            hasContent.Transaction = transaction;
            // Content rows are keyed by hash, so identical bytes uploaded as different files share
            // one stored copy.
            hasContent.CommandText = "SELECT EXISTS(SELECT 1 FROM attachment_content WHERE content_sha256=$hash);";
            hasContent.Parameters.AddWithValue("$hash", hash);
            if (Convert.ToInt64(hasContent.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                InsertValidatedRow(transaction, commandId, new AttachmentContent
                {
                    RevisionId = NewRevisionId("attachment-content"), EntityId = "attachment-content:" + hash,
                    ExternalKey = "UI:CONTENT:" + hash, ContentSha256 = hash, Bytes = file.Bytes, ByteLength = file.Bytes.Length
                });
            // A PDF is kind "document" and every other accepted MIME type is kind "image".
            var attachment = new AttachmentRevision
            {
                RevisionId = NewRevisionId("attachment"), EntityId = entityId, ExternalKey = "UI:FILE:" + file.Id,
                ContentSha256 = hash, OriginalFilename = file.Filename, MimeType = mime,
                ByteLength = file.Bytes.Length, Kind = mime == "application/pdf" ? "document" : "image", IsMissing = false
            };
            InsertValidatedRow(transaction, commandId, attachment);
            // The link's purpose follows the target: calibration_evidence for calibration
            // revisions and gage_evidence for everything else.
            InsertValidatedRow(transaction, commandId, new AttachmentLink
            {
                RevisionId = NewRevisionId("attachment-link"), EntityId = "intake-link:" + file.Id,
                ExternalKey = "UI:FILE-LINK:" + file.Id, AttachmentRevisionId = attachment.RevisionId,
                TargetEntityType = targetType, TargetRevisionId = newRevision,
                Purpose = targetType == "CalibrationRevision" ? "calibration_evidence" : "gage_evidence"
            });
        }
    }

    public ReminderSenderRevision DesignateReminderSender(string expectedRevision, string senderId, bool enabled, ActorSnapshot actor)
    {
        // The sender id must be a Guid in the 32-hex-digit "N" format, without hyphens or braces.
        if (!Guid.TryParseExact(senderId, "N", out _))
            throw new InvalidStoreCommandException("Invalid reminder sender identity.");
        using var t = connection.BeginTransaction();
        var policy = ReadCurrentRows<AccessPolicyRevision>(t).SingleOrDefault();
        var account = ReadCurrentRows<AccessAccountRevision>(t)
            .SingleOrDefault(row => row.RevisionId == actor.AccountRevisionId && !row.Disabled);
        var view = account is null ? null : AccountView(t, account);
        var mode = policy?.Mode ?? "open";
        var rules = ReadBusinessRules(t);
        // Refused for a Viewer, for an actor whose named account is missing or disabled, and, when
        // the mode is restricted or an existing policy limits administration to owners, for anyone
        // CanAdminister rejects. With no policy row the mode is "open" and the last test does not
        // apply.
        if (view?.Role == "Viewer"
            || (actor.AccountRevisionId is not null && view is null)
            || ((mode != "open" || (policy is not null && rules.Administration == "owners")) && !rules.CanAdminister(view, mode)))
            throw new InvalidStoreCommandException("Your shop's authorized administrator must configure due reminders.");
        var current = ReadCurrentRows<ReminderSenderRevision>(t).SingleOrDefault();
        // The caller must name the current sender revision; with no sender saved yet, only a null
        // expectedRevision matches.
        if (current?.RevisionId != expectedRevision)
            throw new InvalidStoreCommandException("The designated sender changed. Reload reminder settings before changing it.");
        var revisionId = NewRevisionId("reminder-sender");
        // All senders share the fixed entity id "reminder-sender", so each designation or
        // disablement supersedes the previous one in a single chain. The row records the actor's
        // machine, Windows user and the access mode at the time.
        var sender = new ReminderSenderRevision
        {
            RevisionId = revisionId,
            EntityId = "reminder-sender",
            ExternalKey = revisionId,
            SupersedesRevisionId = current?.RevisionId,
            SenderId = senderId,
            MachineName = actor.MachineName,
            WindowsUserId = actor.WindowsSid,
            AuthorizedAccountEntityId = view?.EntityId,
            AccessMode = mode,
            Enabled = enabled,
            RecordedAtUtc = DateTimeOffset.UtcNow
        };
        var commandId = AccessAction(t, actor, "reminders.designate", enabled
            ? "Designated this Windows account and computer to send opt-in due reminders."
            : "Disabled designated due-reminder sending.");
        InsertValidatedRow(t, commandId, sender);
        InsertActionTarget(t, commandId, "ReminderSenderRevision", sender.EntityId, revisionId);
        CommitDomainCommand(t);
        return sender;
    }

    private void DemandRestrictedRange(SqliteTransaction tx, ApprovalProposalInput input,
        CalibrationRevision cal, GageRevision gage)
    {
        // Kinds that RestrictedUse does not treat as restricted need none of these checks.
        if (!RestrictedUse.IsRestricted(input.Kind)) return;
        // Today is taken in the shop's time zone, and Single requires exactly one current shop
        // row.
        var today = ShopClock.Today(ReadCurrentRows<ShopRevision>(tx).Single().TimeZoneId);
        var range = input.Restriction;
        // A range whose minimum equals its maximum passes this check; the target status must be
        // exactly "Restricted use".
        if (range is null || range.Minimum > range.Maximum || string.IsNullOrWhiteSpace(range.Unit)
            || range.Unit.Length > 40 || string.IsNullOrWhiteSpace(range.Conditions) || range.Conditions.Length > 5000
            || string.IsNullOrWhiteSpace(range.Verification) || range.Verification.Length > 5000
            || input.TargetStatus != "Restricted use")
            throw new InvalidStoreCommandException("Record the verified minimum, maximum, unit, use restrictions and verification evidence before restricted use.");
        // For a calibration performed five days ago, any effective day from then through today is
        // accepted; a later or earlier day is refused.
        if (cal.WorkType != "Calibration" || cal.PerformedOn == default || cal.PerformedOn > today
            || input.EffectiveOn < cal.PerformedOn || input.EffectiveOn > today)
            throw new InvalidStoreCommandException("Restricted use needs a completed full calibration and an effective date from that calibration through today.");
        var status = ReadCurrentRows<StatusEvent>(tx).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
        var definition = ReadRows<StatusDefinitionRevision>(tx).SingleOrDefault(s => s.RevisionId == status?.StatusDefinitionRevisionId);
        if (GageRetirement.IsRetired(gage, definition, today))
            throw new InvalidStoreCommandException("A retired gage cannot be released for restricted use.");
        // Units are compared only when the gage records one, ignoring case and surrounding spaces.
        if (!string.IsNullOrWhiteSpace(gage.MeasurementUnit)
            && !StringComparer.OrdinalIgnoreCase.Equals(range.Unit.Trim(), gage.MeasurementUnit.Trim()))
            throw new InvalidStoreCommandException("Use the gage's recorded measurement unit for its restricted range.");
        if (range.Minimum < gage.RangeMinimum || range.Maximum > gage.RangeMaximum)
            throw new InvalidStoreCommandException("The verified range must fit within the gage's recorded measuring range.");
        // The range must be strictly smaller than the gage's own range: for a 0–25 gage, 0–25 is
        // refused and 0–20 is accepted.
        if (range.Minimum == gage.RangeMinimum && range.Maximum == gage.RangeMaximum)
            throw new InvalidStoreCommandException("Use a passing full calibration to release the entire measuring range. Restricted use must identify a smaller verified range.");
    }

    // A content-preserving edit of a restricted-use basis may remain current
    // because the gage is otherwise sound, but the old approval must not keep
    // that changed calibration usable; a Manager reviews the revised record.
    private void HoldChangedRestrictedCalibration(SqliteTransaction tx, string command, CalibrationRevision previous,
        GageRevision gage, DateOnly effectiveOn, DateOnly? completedOn = null)
    {
        // Only a gage that carries a restricted-use approval can need this hold.
        if (gage.RestrictedUseApprovalRevisionId is null) return;
        var approval = ReadRows<ManagerApprovalRequest>(tx).Single(r => r.RevisionId == gage.RestrictedUseApprovalRevisionId);
        // Only an approval that was based on the calibration revision being replaced is affected.
        if (approval.CalibrationRevisionId != previous.RevisionId) return;
        var status = ReadCurrentRows<StatusEvent>(tx).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
        // Nothing is appended unless the gage's current status definition is named "Restricted
        // use".
        if (ReadRows<StatusDefinitionRevision>(tx).SingleOrDefault(s => s.RevisionId == status?.StatusDefinitionRevisionId)?.Name != "Restricted use") return;
        // The gage is moved to the "Out of Tolerance" status as of effectiveOn, with a note that
        // the changed record needs review before use.
        AppendCalibrationGageState(tx, command, gage, EnsureCalibrationStatus(tx, command, "Out of Tolerance"), effectiveOn,
            "Restricted-use calibration changed; review the changed record before use", null, completedOn, false,
            "calibration_completion", null, false, null, false, null, null);
    }
}
