/*
 * Implements the write side of access administration, recovery backups, certificate issuance and
 * correction approvals on one shared connection. Each public command opens a transaction, checks
 * the caller's authority and, where given, an expected revision id, then records an action row. It
 * appends new immutable revision rows that supersede older ones instead of updating them, and
 * commits through CommitDomainCommand. Certificate issuance reserves a number, renders the PDF
 * through a caller-supplied callback, stores its bytes and advances the numbering sequence, all
 * inside the same transaction. The correction helpers record a manager's approval request and
 * decision and check that a retried Save matches what is already on record.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable {
    /// <summary>
    /// Authority is kept in its own row linked to an account revision, so every new account
    /// revision needs a fresh authority row. The new revision id also serves as the entity id and
    /// external key, so each call starts a separate entity.
    /// </summary>
    private void AppendAuthority(SqliteTransaction tx, string command, AccessAccountRevision account, bool owner, bool administrator) {
        var revision = NewRevisionId("account-authority");
        InsertValidatedRow(tx, command, new AccessAccountAuthority { RevisionId = revision, EntityId = revision, ExternalKey = revision, AccountRevisionId = account.RevisionId, IsOwner = owner, CanAdministerUsers = administrator });
    }

    /// <summary>
    /// Carries the owner and user-administration flags of the prior revision, as AccountView
    /// computes them, onto the superseding revision so that a re-revision does not drop its
    /// authority.
    /// </summary>
    private void CopyAuthority(SqliteTransaction tx, string command, AccessAccountRevision prior, AccessAccountRevision account) {
        var effective = AccountView(tx, prior);
        AppendAuthority(tx, command, account, effective.IsOwner, effective.CanAdministerUsers);
    }

    /// <summary>
    /// Validates the rules before any transaction opens, then requires an administrator with a
    /// verified session. It rejects a stale policy id, optionally makes the caller an Owner, and
    /// checks that an enabled Owner and a reachable administrator exist. It then appends a policy
    /// that keeps the current mode, recovery digest and password rules.
    /// </summary>
    public void SetBusinessRules(
        BusinessRules rules, string expectedPolicy,
        string? administratorRevision, ActorSnapshot actor, bool designateSelfOwner = false) {
        AccessAccountView? admin;
        rules.Validate();
        using var tx = connection.BeginTransaction();
        admin = DemandAdministrator(tx, administratorRevision, actor, true);
        // Single() requires exactly one current policy row and throws otherwise.
        var current = ReadCurrentRows<AccessPolicyRevision>(tx).Single();
        // Optimistic concurrency: if another save superseded the policy the caller viewed, the
        // caller's expected id no longer matches and nothing is written.
        if (current.RevisionId != expectedPolicy)
            throw new InvalidStoreCommandException("The access policy changed. Refresh before saving.");
        var command = AccessAction(tx, actor, "access.business", $"Company administration: {rules.Administration}. Work roles remain separate.");
        // DemandAdministrator can return null, so self-designation needs a signed-in account to
        // re-revise.
        if (rules.Administration == "owners" && designateSelfOwner) {
            if (admin is null)
                throw new InvalidStoreCommandException("Sign in to the account you want to designate as an Owner first.");
            var prior = ReadCurrentRows<AccessAccountRevision>(tx).Single(a => a.RevisionId == admin.RevisionId);
            // The copy keeps every field of the prior revision except its id and supersession
            // link, so the prior revision stops being current.
            AccessAccountRevision next = prior with { RevisionId = NewRevisionId("account"), SupersedesRevisionId = prior.RevisionId };
            InsertValidatedRow(tx, command, next);
            AppendAuthority(tx, command, next, true, admin.CanAdministerUsers);
        }
        // This runs after the self-designation, so a just-designated Owner already satisfies it.
        // Disabled Owners do not count.
        if (rules.Administration == "owners" && !ReadCurrentRows<AccessAccountRevision>(tx).Any(a => !a.Disabled && AccountView(tx, a).IsOwner))
            throw new InvalidStoreCommandException("Designate an enabled Owner before protecting company administration. A second Owner is optional.");
        // The mode is not changed by this command, so reachability is judged against the current
        // mode.
        DemandReachableAdministration(tx, rules, current.Mode);
        AppendAccessPolicy(tx, command, current, current.Mode, current.RecoveryDigest, ReadPasswordRules(tx), rules);
        CommitDomainCommand(tx);
    }

    // The business choice says who administers the company. Unless
    // administration stays open outside accounts mode, keep at least one
    // account that can administer the proposed configuration.
    private void DemandReachableAdministration(SqliteTransaction tx, BusinessRules rules, string mode) {
        if (rules.Administration == "open" && mode != "accounts") return;
        // With mode "accounts", even "open" administration needs at least one account for which
        // CanAdminister returns true.
        if (!ReadCurrentRows<AccessAccountRevision>(tx).Any(a => rules.CanAdminister(AccountView(tx, a), mode)))
            throw new InvalidStoreCommandException(
                "Keep an enabled account that can administer the proposed configuration. Add or enable that account first, or choose No login with Open administration.");
    }

    /// <summary>
    /// The digest is computed before the transaction opens. Mode and password rules are carried
    /// over, so only the recovery digest changes in the new policy row.
    /// </summary>
    public void ReplaceAccessRecoveryCode(string code, string expectedPolicy, string administratorRevision, ActorSnapshot actor) {
        var digest = AccessPasswords.RecoveryHash(code);
        using var tx = connection.BeginTransaction();
        DemandAdministrator(tx, administratorRevision, actor, true);
        var current = ReadCurrentRows<AccessPolicyRevision>(tx).Single();
        if (current.RevisionId != expectedPolicy)
            throw new InvalidStoreCommandException("The access policy changed. Refresh before replacing the recovery key.");
        // Supplying the key that is already stored would create a policy revision with no real
        // change, so it is refused.
        if (current.RecoveryDigest == digest)
            throw new InvalidStoreCommandException("Generate and retain a new recovery key first.");
        var command = AccessAction(tx, actor, "access.recovery-key", "Replaced the company recovery key; old key and sessions invalidated. Historical backups retain their old key.");
        AppendAccessPolicy(tx, command, current, current.Mode, digest, ReadPasswordRules(tx));
        CommitDomainCommand(tx);
    }

    // Immediate, named, verified copy made just before access is reset;
    // without it a recovery cannot proceed.
    private string BackupBeforeAccessRecovery(ActorSnapshot actor) {
        // Reads the file back from disk and returns its SHA-256 as uppercase hex.
        static string Hash(string path) { using var verified = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(verified)); }
        // The "N" format GUID is 32 hex digits with no dashes, which gives each recovery backup
        // its own name so earlier ones are never overwritten.
        var path = Path + ".before-access-recovery-" + Guid.NewGuid().ToString("N") + ".gkbackup";
        Backup(path, actor);
        var digest = Hash(path); File.WriteAllText(path + ".sha256", digest + Environment.NewLine);
        // Hashes the file a second time and compares it with the trimmed sidecar text, so a backup
        // or sidecar that reads back differently aborts the recovery before access is reset.
        if (Hash(path) != File.ReadAllText(path + ".sha256").Trim()) throw new StoreIntegrityException("The recovery backup could not be verified. Access was not reset.");
        return path;
    }

    /// <summary>
    /// Finds any attribute pair written by this import that breaks a rule. The reading is missing,
    /// belongs to another command, or sits on a point whose frozen kind is not Attribute. Or the
    /// pair names a repeat the reading never recorded, or another pair shares its reading and
    /// repeat. Because SQL IS treats two NULLs as equal, two pairs on one reading with no repeat
    /// number count as duplicates. LIMIT 1 stops at the first violation.
    /// </summary>
    private void DemandImportedAttributePairs(SqliteTransaction tx, string commandId) {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            SELECT 1 FROM reading_attribute_pair p
            LEFT JOIN reading r ON r.revision_id=p.reading_revision_id
            LEFT JOIN calibration_plan_point_freeze f ON f.revision_id=r.calibration_plan_point_revision_id
            WHERE p.command_id=$command AND (
                r.revision_id IS NULL OR r.command_id<>$command OR f.kind IS NULL OR f.kind<>$attribute
                OR (p.repeat_number IS NOT NULL AND NOT EXISTS (
                    SELECT 1 FROM reading_repeat rr WHERE rr.reading_revision_id=p.reading_revision_id
                        AND rr.repeat_number=p.repeat_number))
                OR EXISTS (SELECT 1 FROM reading_attribute_pair other
                    WHERE other.reading_revision_id=p.reading_revision_id
                        AND other.repeat_number IS p.repeat_number AND other.revision_id<>p.revision_id)
            ) LIMIT 1;
            """;
        command.Parameters.AddWithValue("$command", commandId);
        // The kind column is compared with the enum's integer value.
        command.Parameters.AddWithValue("$attribute", (int)TestPointKind.Attribute);
        if (command.ExecuteScalar() is not null) throw new InvalidStoreCommandException("Imported attribute observations must uniquely belong to an attribute reading and recorded repeat in the same import. Existing frozen evidence cannot be extended in place; revise the owning calibration.");
    }

    // An AS FOUND / AS LEFT observation is an ordinary immutable evidence row.
    // It belongs only to an attribute point.
    private void AppendAttributeReadings(
        SqliteTransaction tx, string command, string readingId, int? repeat,
        TestPointKind kind, AttributeReadingInput? pair) {
        // A missing pair is accepted for any kind; the kind check applies only when observations
        // are supplied.
        if (pair is null) return;
        if (kind != TestPointKind.Attribute)
            throw new InvalidStoreCommandException("Before/after attribute observations belong to an attribute point, not a numeric point.");
        ValidateAttributeInput(pair);
        var id = NewRevisionId("reading-attributes");
        InsertValidatedRow(tx, command, new ReadingAttributePair { RevisionId = id, EntityId = id, ExternalKey = id, ReadingRevisionId = readingId,
            RepeatNumber = repeat, AsFound = pair.AsFound, AsLeft = pair.AsLeft });
    }

    /// <summary>
    /// Each observation is limited to 25,000 characters.
    /// </summary>
    private static void ValidateAttributeInput(AttributeReadingInput pair) {
        if (pair is not null && pair.AsFound?.Length is > 25000 || pair?.AsLeft?.Length is > 25000)
            throw new InvalidStoreCommandException("An attribute observation is too long (maximum 25,000 characters).");
    }
    /// <summary>
    /// Idempotent by request id: the action id is derived from RequestId, so a retry returns the
    /// stored certificate instead of issuing a second one. The retry must match the calibration,
    /// evidence hash and issuer. Otherwise the evidence is read again and its hash compared with
    /// the one the user reviewed before a number is reserved.
    /// </summary>
    public IssuedCalibrationCertificate IssueCalibrationCertificate(
        CertificateIssueInput input, ActorSnapshot actor,
        Func<CertificateRenderInput, byte[]> render,
        string? verifiedLicenseCompany = null) {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        ArgumentNullException.ThrowIfNull(render);
        // A SHA-256 hex digest is 64 characters, so any other length cannot be a reviewed evidence
        // hash.
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.CalibrationRevisionId)
            || input.EvidenceSha256?.Length != 64)
            throw new InvalidStoreCommandException("Review the saved calibration before issuing its certificate.");
        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, actor, false);
        var actionId = "certificate-issue:" + input.RequestId.ToString("D");
        var existing = StoreReader.FindIssuedCertificates(connection, tx, actionId, input.CalibrationRevisionId);
        var already = existing.SingleOrDefault(c => c.RevisionId == actionId);
        if (already is not null) {
            if (already.ReplacesCertificateId is not null || already.CalibrationRevisionId != input.CalibrationRevisionId
                || already.EvidenceSha256 != input.EvidenceSha256 || already.IssuerWindowsSid != actor.WindowsSid
                || already.IssuerAccountRevisionId != actor.AccountRevisionId)
                throw new InvalidStoreCommandException("This issuance request already belongs to different evidence or another issuer.");
            return already;
        }
        // Every certificate for this calibration revision blocks a new request, so a revision gets
        // at most one certificate through this path.
        if (existing.Any(c => c.CalibrationRevisionId == input.CalibrationRevisionId))
            throw new InvalidStoreCommandException("This saved revision already has a certificate. Refresh the list to preview or save its original PDF.");
        var evidence = StoreReader.ReadCalibrationEvidence(connection, tx, input.CalibrationRevisionId);
        // The licensed name is substituted before hashing, so the reviewed hash must have been
        // computed with the same name.
        if (verifiedLicenseCompany is not null) evidence = evidence with { Shop = evidence.Shop with { LicensedToDisplayName = verifiedLicenseCompany } };
        var ineligible = StoreReader.CertificateIneligibility(evidence);
        if (ineligible is not null) throw new InvalidStoreCommandException(ineligible);
        // The whole serialized snapshot is hashed, so any change to the record, its supporting
        // evidence or the shop settings alters the digest.
        var supportedHash = StoreReader.CertificateHash(JsonSerializer.Serialize(evidence));
        if (supportedHash != input.EvidenceSha256)
            throw new InvalidStoreCommandException("The saved record, supporting evidence or shop settings changed. Close and review the certificate again.");
        var command = StoreSchema.InsertAction(connection, tx, actor, "calibration.certificate-issue",
            "1", null, "accepted", null, input.RequestId.ToString("D"), null);
        var certificate = CreateIssuedCertificate(tx, command, input, actor, render, evidence);
        CommitDomainCommand(tx);
        return certificate;
    }

    private IssuedCalibrationCertificate CreateIssuedCertificate(
        SqliteTransaction tx, string command, CertificateIssueInput input, ActorSnapshot actor,
        Func<CertificateRenderInput, byte[]> render, CalibrationEvidenceSnapshot evidence,
        IssuedCalibrationCertificate? replaces = null, string? replacementReason = null) {
        var actionId = "certificate-issue:" + input.RequestId.ToString("D");
        // Without a certificate sequence, numbering falls back to prefix "CERT-", pad width 6 and
        // next value 1.
        var sequence = StoreReader.CertificateSequence(ReadCurrentRows<NumberSequenceRevision>(tx));
        var prefix = sequence?.Prefix ?? "CERT-";
        var padWidth = sequence?.PadWidth ?? 6;
        var nextValue = sequence?.NextValue ?? 1;
        StoreReader.ValidateCertificateNumbering(new CertificateNumberingInput(
            sequence?.RevisionId, prefix, padWidth, nextValue.ToString(CultureInfo.InvariantCulture),
            sequence?.Pattern));
        // Preview skips only previously consumed inconsistent values; the first
        // free number is reserved inside this immediate transaction.
        var available = StoreReader.FindAvailableCertificateNumber(connection, tx, prefix, padWidth, nextValue, sequence?.Pattern);
        var reservedNumber = available.Number;
        // The value after the reserved number becomes the sequence's NextValue in the revision
        // appended below.
        nextValue = long.Parse(available.FollowingValue, CultureInfo.InvariantCulture);
        // One timestamp is shared by the PDF, the number record and the certificate row so that
        // they agree.
        var issued = DateTimeOffset.UtcNow;
        var pdf = render(new CertificateRenderInput(evidence, reservedNumber, issued, actor.DisplayName,
            replaces?.CertificateNumber, replacementReason));
        // The limit is 26,214,400 bytes, and the output must start with the "%PDF-" header.
        // Throwing here leaves the transaction uncommitted, so the reserved number and the action
        // row are rolled back along with it.
        if (pdf.Length > 25 * 1024 * 1024 || !pdf.AsSpan().StartsWith("%PDF-"u8))
            throw new InvalidStoreCommandException("The generated certificate is not a supported PDF or exceeds 25 MB. Nothing was issued.");
        var contentHash = Convert.ToHexString(SHA256.HashData(pdf));
        // The attachment id is derived from the PDF's hash, so identical bytes always map to the
        // same attachment id.
        var attachmentId = "certificate-pdf:" + contentHash;
        InsertRow(tx, command, typeof(AttachmentContent), new AttachmentContent { RevisionId = attachmentId, EntityId = attachmentId,
            ExternalKey = attachmentId, ContentSha256 = contentHash, ByteLength = pdf.Length, Bytes = pdf }, true);
        // The sequence revision keeps the existing entity and external key, so it continues the
        // same chain. On the first issuance it starts the chain with its own id.
        var nextRevisionId = actionId + ":sequence";
        InsertValidatedRow(tx, command, new NumberSequenceRevision { RevisionId = nextRevisionId,
            EntityId = sequence?.EntityId ?? nextRevisionId, ExternalKey = sequence?.ExternalKey ?? nextRevisionId,
            SupersedesRevisionId = sequence?.RevisionId, ShopRevisionId = evidence.Shop.RevisionId,
            Purpose = "certificate", Pattern = sequence?.Pattern,
            Prefix = prefix, NextValue = nextValue, PadWidth = padWidth, GapsAllowed = sequence?.GapsAllowed ?? true });
        var numberRevisionId = actionId + ":number";
        InsertValidatedRow(tx, command, new CertificateNumberRecord { RevisionId = numberRevisionId,
            EntityId = numberRevisionId, ExternalKey = numberRevisionId, ShopRevisionId = evidence.Shop.RevisionId,
            CalibrationRevisionId = input.CalibrationRevisionId, CertificateNumber = reservedNumber,
            State = "issued", RecordedAtUtc = issued });
        // Any character other than an ASCII letter, digit, '-' or '_' becomes '_'. For example,
        // "CERT/12 A" yields the filename "Certificate-CERT_12_A.pdf".
        var safeNumber = new string(reservedNumber.Select(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' ? character : '_').ToArray());
        var certificate = new IssuedCalibrationCertificate { RevisionId = actionId, EntityId = actionId,
            ExternalKey = actionId, CalibrationRevisionId = input.CalibrationRevisionId,
            CertificateNumberRevisionId = numberRevisionId, CertificateNumber = reservedNumber,
            Filename = "Certificate-" + safeNumber + ".pdf", PdfSha256 = contentHash,
            EvidenceJson = JsonSerializer.Serialize(evidence), EvidenceSha256 = input.EvidenceSha256,
            IssuedBy = actor.DisplayName, IssuerWindowsSid =actor.WindowsSid, IssuerAccountRevisionId = actor.AccountRevisionId,
            IssuedAtUtc = issued,
            RendererVersion = replaces is null ? "calibration-certificate-2" : "calibration-certificate-3",
            ReplacesCertificateId = replaces?.RevisionId, ReplacementReason = replacementReason };
        InsertValidatedRow(tx, command, certificate);
        InsertActionTarget(tx, command, nameof(IssuedCalibrationCertificate), actionId, actionId);
        // The calibration row itself is untouched; it is only recorded as a target.
        InsertActionTarget(tx, command, nameof(CalibrationRevision), evidence.Facts.EntityId, evidence.Facts.RevisionId);
        return certificate;
    }

    // A Save retry may use the requester's ordinary rights when its manager
    // approval already committed. Never let such rights replace or discard
    // that recorded decision, and never let a request that needed no
    // approval have one backdated by a retry.
    private void DemandCorrectionRetry(
        SqliteTransaction tx, string revisionId, ActorSnapshot requester,
        CalibrationCorrectionAuthorization? approval) {
        // SingleOrDefault throws if more than one correction request exists for the revision. With
        // no request on record, the retry is accepted only if it also carries no approval.
        var receipt = ReadRows<ManagerApprovalRequest>(tx).SingleOrDefault(r => r.CalibrationRevisionId == revisionId && r.Kind == "correction");
        if (receipt is null) {
            if (approval is not null) throw new InvalidStoreCommandException("This Save was already recorded without that approval. Its attribution cannot be changed.");
            return;
        }
        // Single() requires the recorded request to have exactly one decision.
        var decision = ReadRows<ManagerApprovalDecision>(tx).Single(d => d.RequestRevisionId == receipt.RevisionId);
        // A retry must match the stored request on review hash, requester account and Windows SID,
        // and the deciding manager's account. Only then is the manager's standing checked again.
        if (approval is null || receipt.RequestHash != approval.ReviewHash
            || receipt.RequesterAccountRevisionId != requester.AccountRevisionId
            || receipt.RequesterWindowsSid != requester.WindowsSid
            || decision.ManagerAccountRevisionId != approval.Manager.AccountRevisionId)
            throw new InvalidStoreCommandException("This Save was already approved for different content or people. Its recorded approval cannot be changed.");
        DemandManager(tx, approval.Manager.AccountRevisionId);
    }

    // Keeps the approval request and decision inside the calibration's audit
    // chain; both rows are append-only.
    private void AppendCorrectionApproval(
        SqliteTransaction tx, string command, CalibrationRecordInput input,
        CalibrationRevision candidate, GageRevision gage, ActorSnapshot requester,
        CalibrationCorrectionReview review, CalibrationCorrectionAuthorization approval) {
        // DemandManager returns the manager's stored account, and its display name replaces the
        // one supplied with the approval in both the decision action and the decision row.
        var manager = DemandManager(tx, approval.Manager.AccountRevisionId ?? "");
        // The ids are derived from the Save's request id, so a retry computes the same request and
        // decision ids.
        var id = "correction-approval:" + input.RequestId.ToString("D");
        var request = new ManagerApprovalRequest { RevisionId = id, EntityId = id, ExternalKey = id, Kind = "correction",
            CalibrationRevisionId = candidate.RevisionId, GageRevisionId = gage.RevisionId,
            FilesVersion = AttachmentIntake.Version(ReadCurrentRows<AttachmentLink>(tx).Where(l => l.TargetRevisionId == candidate.RevisionId && l.Purpose != "gage_photo")),
            SnapshotJson = review.SnapshotJson, RequestHash = review.ReviewHash,
            RequestedBy = requester.DisplayName, RequesterWindowsSid = requester.WindowsSid,
            RequesterAccountRevisionId = requester.AccountRevisionId, RequestedAtUtc = DateTimeOffset.UtcNow,
            Reason = input.RevisionReason, EffectiveOn = input.PerformedOn };
        InsertValidatedRow(tx, command, request);
        // The decision gets its own action attributed to the manager, while the request stays
        // under the requester's command.
        var decisionCommand = AccessAction(tx, approval.Manager with { DisplayName = manager.DisplayName }, "calibration.correction-approve", input.RevisionReason);
        InsertValidatedRow(tx, decisionCommand, new ManagerApprovalDecision { RevisionId = id + ":decision", EntityId = id + ":decision",
            ExternalKey = id + ":decision", RequestRevisionId = id, ManagerAccountRevisionId = manager.RevisionId,
            ManagerName = manager.DisplayName, Decision = "approve", Reason = input.RevisionReason,
            DecidedAtUtc = DateTimeOffset.UtcNow });
        // The decision action targets the calibration revision it approves.
        InsertActionTarget(tx, decisionCommand, nameof(CalibrationRevision), candidate.EntityId, candidate.RevisionId);
    }
}
