namespace AllaVia.Store;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

public sealed partial class StoreWriter : IDisposable
{
  public ProcedureWriteResult SaveProcedure(
    ProcedureRecordInput input,
    ActorSnapshot actor,
    ProcedureDocumentInput? document = null
  )
  {
    ObjectDisposedException.ThrowIf(this.disposed, this);
    ArgumentNullException.ThrowIfNull(input);
    ValidateActor(actor);
    if (
      input.RequestId == Guid.Empty
      || string.IsNullOrWhiteSpace(input.ProcedureIdentity)
      || input.ProcedureIdentity.Length > 160
      || string.IsNullOrWhiteSpace(input.RevisionCode)
      || input.RevisionCode.Length > 80
      || string.IsNullOrWhiteSpace(input.Title)
      || input.Title.Length > 500
    )
    {
      throw new InvalidStoreCommandException(
        "An instruction needs an ID (160 characters), revision (80), and title (500)."
      );
    }
    if (
      input.ContentKind is not ("text" or "document")
    )
    {
      throw new InvalidStoreCommandException(
        "Choose written text or a document for this instruction."
      );
    }
    if (input.ContentKind == "text")
    {
      if (
        document != null
        || string.IsNullOrWhiteSpace(input.Text)
        || input.Text.Length > 250_000
      )
      {
        throw new InvalidStoreCommandException(
          "Written instructions need text (up to 250,000 characters), not a document upload."
        );
      }
    }
    if (
      input.ContentKind == "text"
      && input.MediaType is not ("text/plain" or "text/markdown")
    )
    {
      throw new InvalidStoreCommandException(
        "Written instructions must be plain text or Markdown."
      );
    }
    if (input.ContentKind == "document" && !string.IsNullOrEmpty(input.Text))
    {
      throw new InvalidStoreCommandException(
        "A document instruction cannot also replace its content with text."
      );
    }
    if (document is not null)
    {
      _ = AttachmentIntake.Validate(document.Filename, document.MediaType, document.Bytes);
    }
    // A null retirement date skips the ordering check, because a lifted comparison with null is
    // false.
    if (input.EffectiveDate == default(DateOnly) || input.RetiredDate < input.EffectiveDate)
    {
      throw new InvalidStoreCommandException(
        "Enter an effective date; a retirement date cannot precede it."
      );
    }
    // New instructions give neither an entity nor an expected revision; edits must give both.
    if ((input.EntityId == null) != (input.ExpectedRevisionId == null) || input.EntityId?.Length > 250)
    {
      throw new InvalidStoreCommandException(
        "An edited instruction must name its entity and expected saved revision."
      );
    }
    // The transaction begins immediately, not deferred, so the checks below read under the write
    // lock and no other writer can change rows between a check and the insert. A throw before the
    // commit disposes the transaction uncommitted, so nothing is written.
    using var transaction = this.connection.BeginTransaction(deferred: false);
    this.DemandRecordAccess(transaction, actor, demandReminderAdministrator: false);
    var snapshot = this.ReadRows<ProcedureRevision>(transaction);
    // The revision ID depends only on the request ID, so a retried save finds its own earlier row
    // below instead of writing a second revision.
    var revisionId = "procedure-ui:" + input.RequestId.ToString("D");
    var entityId = input.EntityId ?? "procedure:" + input.RequestId.ToString("D");
    var supersededRevision = snapshot.SingleOrDefault(row => row.RevisionId == input.ExpectedRevisionId && row.EntityId == entityId);
    // A null effective date passes the check above and is accepted here only when the replaced
    // revision has one. A new instruction must give its own date.
    var effectiveDate = input.EffectiveDate ?? supersededRevision?.EffectiveDate ?? throw new InvalidStoreCommandException("Enter an effective date. A known instruction date cannot be removed.");
    // Without an upload, a document instruction keeps the bytes of the revision it replaces. That
    // revision must exist and must itself be a document, so text cannot become a document without
    // a file.
    if (input.ContentKind == "document" && document is null && supersededRevision is not { MediaType: not ("text/plain" or "text/markdown") })
    {
      throw new InvalidStoreCommandException("Choose a document before saving this instruction.");
    }
    // The document branch relies on the check above, which ensures supersededRevision is set
    // whenever a document is kept without an upload.
    var contentSha256 = document is not null
      ? Convert.ToHexString(SHA256.HashData(document.Bytes))
      : input.ContentKind == "document"
        ? supersededRevision!.FrozenContentSha256
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input.Text)));
    var mediaType = document?.MediaType
      ?? (input.ContentKind == "document" ? supersededRevision!.MediaType : input.MediaType);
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
      EffectiveDate = effectiveDate,
      RetiredDate = input.RetiredDate,
      FrozenContentSha256 = contentSha256,
    };
    var existing = snapshot.SingleOrDefault(row => row.RevisionId == revisionId);
    if (existing is not null)
    {
      // A replayed request returns the stored result only when the stored row equals the
      // candidate. Different content under the same request ID is refused.
      if (existing != candidate)
      {
        throw new InvalidStoreCommandException(
          "This save request was already used for different instruction content."
        );
      }
      return new ProcedureWriteResult(entityId, revisionId, input.EntityId is null);
    }
    // A revision is current when no row supersedes it, which leaves one head per entity chain.
    var superseded = snapshot
      .Where(row => row.SupersedesRevisionId is not null)
      .Select(row => row.SupersedesRevisionId!)
      .ToHashSet(StringComparer.Ordinal);
    var current = snapshot.Where(row => !superseded.Contains(row.RevisionId)).ToArray();
    var target = current.SingleOrDefault(row => row.EntityId == entityId);
    if (input.EntityId is not null)
    {
      // Edits are accepted only against the entity's current head. A stale expected revision means
      // another save came first.
      if (target is null || target.RevisionId != input.ExpectedRevisionId)
      {
        throw new InvalidStoreCommandException(
          "This instruction changed after you opened it. Keep your draft and reload the library before saving."
        );
      }
    }
    if (input.ContentKind == "text" && target is not null && !StoreReader.HasEditableProcedureText(this.connection, target, transaction))
    {
      throw new InvalidStoreCommandException(
        "This instruction's original text cannot be safely edited. Its saved content has not been replaced."
      );
    }
    if (input.ContentKind == "document" && document is null)
    {
      StoreReader.CopyProcedureDocument(this.connection, transaction, entityId, supersededRevision!.RevisionId, Stream.Null);
    }
    // Instruction IDs are unique among current revisions, compared trimmed and case-insensitively,
    // so "WI-7" and " wi-7" clash. The revised entity is excluded so it keeps its own ID.
    if (current.Any(row =>
      row.EntityId != entityId
      && StringComparer.OrdinalIgnoreCase.Equals(
        row.ProcedureIdentity.Trim(),
        candidate.ProcedureIdentity
      )
    ))
    {
      throw new InvalidStoreCommandException(
        "That instruction ID already exists. Select it to revise it, or enter a different ID."
      );
    }
    // The action row comes first because the content and revision rows are recorded under its ID.
    var commandId = StoreSchema.InsertAction(
      this.connection,
      transaction,
      actor,
      target is null ? "procedure.create" : "procedure.revise",
      "1",
      null,
      "accepted",
      "Saved an instruction. Existing gage links and calibration freezes are unchanged.",
      input.RequestId.ToString("D"),
      null
    );
    if (document is not null)
    {
      EnsureInstructionContent(transaction, commandId, document.Bytes);
    }
    else if (input.ContentKind == "text")
    {
      EnsureTextContent(transaction, commandId, input.Text!);
    }
    this.InsertValidatedRow(transaction, commandId, candidate);
    CommitDomainCommand(transaction);
    return new ProcedureWriteResult(entityId, revisionId, target is null);
  }

  public string SaveCalibrationFiles(
    string calibrationRevisionId,
    RecordFileChanges changes,
    ActorSnapshot actor
  )
  {
    ObjectDisposedException.ThrowIf(this.disposed, this);
    ValidateActor(actor);
    using var transaction = this.connection.BeginTransaction(deferred: false);
    this.DemandRecordAccess(transaction, actor, demandReminderAdministrator: false);
    var calibration = this.ReadCurrentRows<CalibrationRevision>(transaction).SingleOrDefault(
      row => row.RevisionId == calibrationRevisionId
    )
      ?? throw new InvalidStoreCommandException(
        "This calibration changed. Reopen it before saving files."
      );
    if (calibration.State == CalibrationState.Completed)
    {
      var policy = this.ReadCurrentRows<AccessPolicyRevision>(transaction).SingleOrDefault();
      // Files on a completed calibration can change here only when no access policy exists or the
      // policy is open.
      if (policy is not null and not { Mode: "open" })
      {
        throw new InvalidStoreCommandException(
          "Completed calibration files require Manager approval. Use Save in the calibration record to review files and details together."
        );
      }
    }
    var commandId = StoreSchema.InsertAction(
      this.connection,
      transaction,
      actor,
      "calibration.files",
      "1",
      null,
      "accepted",
      "Calibration files saved; calibration results are unchanged.",
      null,
      null
    );
    // The old and new revisions are the same, so links are rewritten only for removals and
    // renames.
    this.AppendRecordFiles(
      transaction,
      commandId,
      "CalibrationRevision",
      calibration.RevisionId,
      calibration.RevisionId,
      changes
    );
    InsertActionTarget(
      transaction,
      commandId,
      "CalibrationRevision",
      calibration.EntityId,
      calibration.RevisionId
    );
    // This reads all revisions because the calibration points at the gage revision it was recorded
    // against, which may since be superseded.
    var gage = this.ReadRows<GageRevision>(transaction).Single(
      row => row.RevisionId == calibration.GageRevisionId
    );
    InsertActionTarget(transaction, commandId, "GageRevision", gage.EntityId, gage.RevisionId);
    CommitDomainCommand(transaction);
    return commandId;
  }

  private void AppendRecordFiles(
    SqliteTransaction transaction,
    string commandId,
    string targetType,
    string oldRevision,
    string newRevision,
    RecordFileChanges? changes
  )
  {
    // Removal writes a superseding link with purpose "removed" instead of deleting it, so those
    // links are filtered out to get the live files.
    var links = this.ReadCurrentRows<AttachmentLink>(transaction)
      .Where(link => link.TargetEntityType == targetType && link.TargetRevisionId == oldRevision && link.Purpose != "removed")
      .ToArray();
    var renames = changes?.Rename ?? [];
    if (changes is not null)
    {
      // The caller's version must match the live links it saw, so a save over files someone else
      // changed is refused.
      if (!StringComparer.Ordinal.Equals(changes.ExpectedVersion, AttachmentIntake.Version(links)))
      {
        throw new InvalidStoreCommandException(
          "The record's files changed. Reopen Files before saving; your received drafts are retained."
        );
      }
      // 104,857,600 bytes is 100 × 1,048,576, or 100 MiB for the whole batch. The sum is taken as
      // a long so large files cannot overflow an int total.
      if (
        changes.Add.Count > 10
        || changes.Add.Sum(file => (long)file.Bytes.Length) > 104_857_600L
        || changes.Add.Select(file => file.Id).Distinct().Count() != changes.Add.Count
      )
      {
        throw new InvalidStoreCommandException(
          "Save at most 10 files / 100 MiB at once."
        );
      }
      if (changes.Remove.Any(id => !links.Any(link => link.RevisionId == id)))
      {
        throw new InvalidStoreCommandException(
          "A file selected for removal does not belong to this record."
        );
      }
      // Each attachment is renamed at most once per save, which also keeps the SingleOrDefault
      // lookup in the loop from throwing.
      if (renames.Select(rename => rename.AttachmentRevisionId).Distinct().Count() != renames.Count || renames.Any(rename => links.Any(link => link.AttachmentRevisionId == rename.AttachmentRevisionId && changes.Remove.Contains(link.RevisionId)) || links.All(link => link.AttachmentRevisionId != rename.AttachmentRevisionId)))
      {
        throw new InvalidStoreCommandException(
          "Choose a current file on this record to rename, without also removing it."
        );
      }
    }
    foreach (var link in links)
    {
      var removed = changes?.Remove.Contains(link.RevisionId) == true;
      var rename = renames.SingleOrDefault(row => row.AttachmentRevisionId == link.AttachmentRevisionId);
      var attachmentRevisionId = link.AttachmentRevisionId;
      if (rename is not null)
      {
        var attachment = this.ReadRows<AttachmentRevision>(transaction).Single(row => row.RevisionId == attachmentRevisionId);
        AttachmentIntake.ValidateFilename(rename.Filename, attachment.MimeType);
        // Keeping the same filename writes nothing. A new name creates an attachment revision with
        // the same content hash that supersedes the old one.
        if (rename.Filename != attachment.OriginalFilename)
        {
          attachmentRevisionId = NewRevisionId("attachment");
          this.InsertValidatedRow(transaction, commandId, attachment with
          {
            RevisionId = attachmentRevisionId,
            ExternalKey = $"UI:FILE-RENAME:{attachmentRevisionId}",
            SupersedesRevisionId = attachment.RevisionId,
            OriginalFilename = rename.Filename,
          });
        }
      }
      // A link keeps its revision unless the record revision moves, the file is removed, or the
      // link must point at a renamed attachment.
      if (oldRevision != newRevision || removed || attachmentRevisionId != link.AttachmentRevisionId)
      {
        var linkRevisionId = NewRevisionId("attachment-link");
        this.InsertValidatedRow(transaction, commandId, link with
        {
          RevisionId = linkRevisionId,
          ExternalKey = $"UI:FILE-LINK:{linkRevisionId}",
          SupersedesRevisionId = link.RevisionId,
          AttachmentRevisionId = attachmentRevisionId,
          TargetRevisionId = newRevision,
          Purpose = removed ? "removed" : link.Purpose,
        });
      }
    }
    foreach (var file in changes?.Add ?? [])
    {
      if (file.Id == Guid.Empty)
      {
        throw new InvalidStoreCommandException(
          "An attachment must have a stable intake identity."
        );
      }
      var mediaType = AttachmentIntake.Validate(file.Filename, file.MimeType, file.Bytes);
      var digest = Convert.ToHexString(SHA256.HashData(file.Bytes));
      // The entity ID comes from the intake ID, so a resent file finds its earlier attachment and
      // is skipped. An empty ID would make every file collide.
      var entityId = $"intake-file:{file.Id:D}";
      var existing = this.ReadCurrentRows<AttachmentRevision>(transaction)
        .SingleOrDefault(row => row.EntityId == entityId);
      if (existing is not null)
      {
        // A resent file is accepted only with the same bytes, the same filename and a live link on
        // this record.
        if (existing.ContentSha256 != digest
          || existing.OriginalFilename != file.Filename
          || !links.Any(link => link.AttachmentRevisionId == existing.RevisionId))
        {
          throw new InvalidStoreCommandException(
            "This intake identity was already used for different content or another record."
          );
        }
        continue;
      }
      // Content is stored once per SHA-256 digest, so identical bytes on another attachment reuse
      // the existing content row.
      using var contentExists = this.connection.CreateCommand();
      contentExists.Transaction = transaction;
      contentExists.CommandText = "SELECT EXISTS(SELECT 1 FROM attachment_content WHERE content_sha256=$hash);";
      contentExists.Parameters.AddWithValue("$hash", digest);
      if (Convert.ToInt64(contentExists.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 0)
      {
        this.InsertValidatedRow(transaction, commandId, new AttachmentContent
        {
          RevisionId = NewRevisionId("attachment-content"),
          EntityId = $"attachment-content:{digest}",
          ExternalKey = $"UI:CONTENT:{digest}",
          ContentSha256 = digest,
          Bytes = file.Bytes,
          ByteLength = file.Bytes.Length,
        });
      }
      var attachment = new AttachmentRevision
      {
        RevisionId = NewRevisionId("attachment"),
        EntityId = entityId,
        ExternalKey = $"UI:FILE:{file.Id}",
        ContentSha256 = digest,
        OriginalFilename = file.Filename,
        MimeType = mediaType,
        ByteLength = file.Bytes.Length,
        Kind = mediaType == "application/pdf" ? "document" : "image",
        IsMissing = false,
      };
      this.InsertValidatedRow(transaction, commandId, attachment);
      this.InsertValidatedRow(transaction, commandId, new AttachmentLink
      {
        RevisionId = NewRevisionId("attachment-link"),
        EntityId = $"intake-link:{file.Id}",
        ExternalKey = $"UI:FILE-LINK:{file.Id}",
        AttachmentRevisionId = attachment.RevisionId,
        TargetEntityType = targetType,
        TargetRevisionId = newRevision,
        Purpose = targetType == "CalibrationRevision" ? "calibration_evidence" : "gage_evidence",
      });
    }
  }

  public ReminderSenderRevision DesignateReminderSender(
    string expectedRevision, string senderId, bool enabled, ActorSnapshot actor)
  {
    if (!Guid.TryParseExact(senderId, "N", out _))
    {
      throw new InvalidStoreCommandException("Invalid reminder sender identity.");
    }
    using var transaction = this.connection.BeginTransaction(deferred: false);
    var policy = this.ReadCurrentRows<AccessPolicyRevision>(transaction).SingleOrDefault();
    var account = this.ReadCurrentRows<AccessAccountRevision>(transaction).SingleOrDefault(
        a => a.RevisionId == actor.AccountRevisionId && !a.Disabled
    );
    var accountView = account is null ? null : AccountView(transaction, account);
    // Without a policy row, the store is treated as open.
    var mode = policy?.Mode ?? "open";
    var rules = ReadBusinessRules(transaction);
    // Viewers are always refused, as is an actor naming an account that is not current or is
    // disabled. If the mode is not open, or a policy limits administration to owners, the account
    // must also pass CanAdminister.
    if (accountView?.Role == "Viewer"
        || actor.AccountRevisionId is not null && accountView is null
        || (mode != "open" || policy is not null && rules.Administration == "owners") && !rules.CanAdminister(accountView, mode))
    {
      throw new InvalidStoreCommandException(
        "Your shop's authorized administrator must configure due reminders."
      );
    }
    var current = this.ReadCurrentRows<ReminderSenderRevision>(transaction).SingleOrDefault();
    // If no sender has been designated yet, the caller must pass null as the expected revision.
    if (current?.RevisionId != expectedRevision)
    {
      throw new InvalidStoreCommandException(
        "The designated sender changed. Reload reminder settings before changing it."
      );
    }
    var revisionId = NewRevisionId("reminder-sender");
    // The reminder sender is a single entity. Each call supersedes the previous revision,
    // including calls that disable sending.
    var row = new ReminderSenderRevision
    {
      RevisionId = revisionId,
      EntityId = "reminder-sender",
      ExternalKey = revisionId,
      SupersedesRevisionId = current?.RevisionId,
      SenderId = senderId,
      MachineName = actor.MachineName,
      WindowsUserId = actor.WindowsSid,
      AuthorizedAccountEntityId = accountView?.EntityId,
      AccessMode = mode,
      Enabled = enabled,
      RecordedAtUtc = DateTimeOffset.UtcNow,
    };
    var commandId = AccessAction(transaction, actor, "reminders.designate",
      enabled
        ? "Designated this Windows account and computer to send opt-in due reminders."
        : "Disabled designated due-reminder sending.");
    this.InsertValidatedRow(transaction, commandId, row);
    InsertActionTarget(transaction, commandId, nameof(ReminderSenderRevision), row.EntityId, revisionId);
    CommitDomainCommand(transaction);
    return row;
  }

  private void DemandRestrictedRange(SqliteTransaction tx, ApprovalProposalInput input,
    CalibrationRevision cal, GageRevision gage)
  {
    if (!RestrictedUse.IsRestricted(input.Kind)) return;
    var shopRevision = this.ReadCurrentRows<ShopRevision>(tx).Single();
    // "Today" follows the shop's time zone, not the machine's clock.
    var today = ShopClock.Today(shopRevision.TimeZoneId);
    var range = input.Restriction;
    // Minimum may equal Maximum; only an inverted range is refused.
    if (range is null || range.Minimum > range.Maximum
        || string.IsNullOrWhiteSpace(range.Unit) || range.Unit.Length > 40
        || string.IsNullOrWhiteSpace(range.Conditions) || range.Conditions.Length > 5000
        || string.IsNullOrWhiteSpace(range.Verification) || range.Verification.Length > 5000
        || input.TargetStatus != "Restricted use")
    {
      throw new InvalidStoreCommandException(
        "Record the verified minimum, maximum, unit, use restrictions and verification evidence before restricted use.");
    }
    // For a calibration performed two days ago, the effective date may be that day, yesterday or
    // today.
    if (cal.WorkType != "Calibration" || cal.PerformedOn == default
        || cal.PerformedOn > today || input.EffectiveOn < cal.PerformedOn || input.EffectiveOn > today)
    {
      throw new InvalidStoreCommandException(
        "Restricted use needs a completed full calibration and an effective date from that calibration through today.");
    }
    var status = this.ReadCurrentRows<StatusEvent>(tx).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
    var current = this.ReadRows<StatusDefinitionRevision>(tx)
      .SingleOrDefault(s => s.RevisionId == status?.StatusDefinitionRevisionId);
    bool expired = GageRetirement.IsRetired(gage, current, today);
    if (expired) throw new InvalidStoreCommandException("A retired gage cannot be released for restricted use.");
    // The unit is compared only when the gage records one.
    if (!string.IsNullOrWhiteSpace(gage.MeasurementUnit)
        && !StringComparer.OrdinalIgnoreCase.Equals(range.Unit.Trim(), gage.MeasurementUnit.Trim()))
    {
      throw new InvalidStoreCommandException(
        "Use the gage's recorded measurement unit for its restricted range.");
    }
    // The verified restricted range must lie within the gage's recorded
    // measuring range.
    if (range.Minimum < gage.RangeMinimum || range.Maximum > gage.RangeMaximum)
    {
      // With a recorded range of 0 to 25, a restriction of 0 to 10 passes. A range of -1 to 10 or
      // 0 to 26 stops here, and 0 to 25 stops at the next check.
      throw new InvalidStoreCommandException(
        "The verified range must fit within the gage's recorded measuring range.");
    }
    // Using the whole recorded measuring range is not a restriction. Require
    // the normal full-calibration completion path in that equal-range case.
    if (range.Minimum == gage.RangeMinimum && range.Maximum == gage.RangeMaximum)
    {
      throw new InvalidStoreCommandException(
        "Use a passing full calibration to release the entire measuring range. Restricted use must identify a smaller verified range.");
    }
  }

  // Once a manager has approved restricted use, a later edit to that
  // accepted calibration cannot silently keep that use current.
  private void HoldChangedRestrictedCalibration(SqliteTransaction tx, string command,
    CalibrationRevision previous, GageRevision gage, DateOnly effectiveOn, DateOnly? completedOn = null)
  {
    var approvalId = gage.RestrictedUseApprovalRevisionId;
    if (approvalId is null)
    {
      return;
    }
    var approval = this.ReadRows<ManagerApprovalRequest>(tx)
      .Single(row => row.RevisionId == approvalId);
    // Only an approval tied to the calibration revision being replaced is affected.
    if (approval.CalibrationRevisionId != previous.RevisionId)
    {
      return;
    }
    var status = this.ReadCurrentRows<StatusEvent>(tx)
      .SingleOrDefault(row => row.GageRevisionId == gage.RevisionId);
    var current = this.ReadRows<StatusDefinitionRevision>(tx)
      .SingleOrDefault(row => row.RevisionId == status?.StatusDefinitionRevisionId);
    // A gage that has already left Restricted use keeps its status.
    if (current?.Name != "Restricted use")
    {
      return;
    }
    // The gage moves to Out of Tolerance from effectiveOn, so the changed record is reviewed
    // before the gage is used again.
    AppendCalibrationGageState(
      tx,
      command,
      gage,
      EnsureCalibrationStatus(tx, command, "Out of Tolerance"),
      effectiveOn,
      "Restricted-use calibration changed; review the changed record before use",
      completedOn: completedOn);
  }
}
