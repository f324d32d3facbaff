using AllaVia.Core;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    private void AppendAuthority(SqliteTransaction tx, string command, AccessAccountRevision account, bool owner, bool administrator)
    {
        var id = NewRevisionId("account-authority");
        InsertValidatedRow(tx, command, new AccessAccountAuthority
        {
            RevisionId = id,
            EntityId = id,
            ExternalKey = id,
            AccountRevisionId = account.RevisionId,
            IsOwner = owner,
            CanAdministerUsers = administrator
        });
    }

    /// <summary>
    /// A superseding account revision needs its own authority row. Copying the prior flags keeps
    /// owner and administrator rights from being dropped.
    /// </summary>
    private void CopyAuthority(SqliteTransaction tx, string command,
        AccessAccountRevision prior, AccessAccountRevision account)
    {
        var current = AccountView(tx, prior);
        AppendAuthority(tx, command, account, current.IsOwner, current.CanAdministerUsers);
    }

    public void SetBusinessRules(BusinessRules rules, string expectedPolicy,
        string administratorRevision, ActorSnapshot actor, bool designateSelfOwner = false)
    {
        rules.Validate();
        using var tx = connection.BeginTransaction();
        var admin = DemandAdministrator(tx, administratorRevision, actor, true);
        var current = ReadCurrentRows<AccessPolicyRevision>(tx).Single();
        if (current.RevisionId != expectedPolicy)
        {
            throw new InvalidStoreCommandException("The access policy changed. Refresh before saving.");
        }
        var action = AccessAction(tx, actor, "access.business",
            $"Company administration: {rules.Administration}. Work roles remain separate.");
        if (rules.Administration == "owners" && designateSelfOwner)
        {
            if (admin == null)
            {
                throw new InvalidStoreCommandException("Sign in to the account you want to designate as an Owner first.");
            }
            // Authority rows attach to an account revision, so marking an owner means superseding
            // the account with an identical new revision. That revision then carries the new
            // authority.
            var account = ReadCurrentRows<AccessAccountRevision>(tx).Single(a => a.RevisionId == admin.RevisionId);
            var changed = account with
            {
                RevisionId = NewRevisionId("account"),
                SupersedesRevisionId = account.RevisionId
            };
            InsertValidatedRow(tx, action, changed);
            // Only the owner flag changes; the user-administration flag is carried over.
            AppendAuthority(tx, action, changed, true, admin.CanAdministerUsers);
        }
        // This runs after any self-designation above, so it sees the owner flag inserted earlier
        // in this transaction.
        if (rules.Administration == "owners" &&
            !ReadCurrentRows<AccessAccountRevision>(tx).Any(a => !a.Disabled && AccountView(tx, a).IsOwner))
        {
            throw new InvalidStoreCommandException("Designate an enabled Owner before protecting company administration. A second Owner is optional.");
        }
        // The proposed rules are checked against the current mode, since this command does not
        // change the mode.
        DemandReachableAdministration(tx, rules, current.Mode);
        // Policy is meaningful even while protection is off; preserve the recovery key and identity rules.
        AppendAccessPolicy(tx, action, current, current.Mode, current.RecoveryDigest,
            ReadPasswordRules(tx), rules);
        CommitDomainCommand(tx);
    }

    private void DemandReachableAdministration(SqliteTransaction tx, BusinessRules rules, string mode)
    {
        // Open administration outside "accounts" mode needs no administering account.
        if (rules.Administration == "open" && mode != "accounts")
        {
            return;
        }
        if (!ReadCurrentRows<AccessAccountRevision>(tx).Any(a => rules.CanAdminister(AccountView(tx, a), mode)))
        {
            throw new InvalidStoreCommandException("Keep an enabled account that can administer the proposed configuration. Add or enable that account first, or choose No login with Open administration.");
        }
    }

    public void ReplaceAccessRecoveryCode(string code, string expectedPolicy,
        string administratorRevision, ActorSnapshot actor)
    {
        // The key is hashed before the transaction opens, so a failure there touches nothing.
        var newDigest = AccessPasswords.RecoveryHash(code);
        using var tx = connection.BeginTransaction();
        DemandAdministrator(tx, administratorRevision, actor, true);
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).Single();
        if (policy.RevisionId != expectedPolicy)
        {
            throw new InvalidStoreCommandException("The access policy changed. Refresh before replacing the recovery key.");
        }
        // Resubmitting a key whose digest equals the stored one is refused.
        if (policy.RecoveryDigest == newDigest)
        {
            throw new InvalidStoreCommandException("Generate and retain a new recovery key first.");
        }
        var action = AccessAction(tx, actor, "access.recovery-key",
            "Replaced the company recovery key; old key and sessions invalidated. Historical backups retain their old key.");
        // Mode and password rules are carried over unchanged; only the recovery digest changes.
        AppendAccessPolicy(tx, action, policy, policy.Mode, newDigest, ReadPasswordRules(tx), null);
        CommitDomainCommand(tx);
    }

    private string BackupBeforeAccessRecovery(ActorSnapshot actor)
    {
        string Hash(string path)
        {
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        // The GUID makes each recovery backup path distinct, so an earlier backup is never
        // overwritten.
        var path = Path + ".before-access-recovery-" + Guid.NewGuid().ToString("N") + ".gkbackup";
        Backup(path, actor);
        // Verify the backup and sidecar before mutating the policy it describes.
        var digest = Hash(path);
        File.WriteAllText(path + ".sha256", digest + Environment.NewLine);
        // The file is re-hashed and compared with the sidecar as read back, which checks both the
        // backup and the sidecar write. On mismatch this throws before any policy change.
        if (Hash(path) != File.ReadAllText(path + ".sha256").Trim())
        {
            throw new StoreIntegrityException("The recovery backup could not be verified. Access was not reset.");
        }
        return path;
    }

    private void DemandImportedAttributePairs(SqliteTransaction tx, string commandId)
    {
        using var check = connection.CreateCommand();
        check.Transaction = tx;
        // Each branch names a way a pair can be rejected. LEFT JOINs turn a missing reading or
        // frozen point into NULLs, so the pair is rejected. A pair must belong to a reading from
        // this same command and to an attribute point. A non-null repeat must exist in
        // reading_repeat. "IS" matches NULL to NULL, so two pairs without a repeat on one reading
        // also count as duplicates.
        check.CommandText = """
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
        check.Parameters.AddWithValue("$command", commandId);
        check.Parameters.AddWithValue("$attribute", (int)TestPointKind.Attribute);
        // ExecuteScalar returns null when no row matched, so any returned value means at least one
        // pair broke a rule.
        if (check.ExecuteScalar() != null)
        {
            throw new InvalidStoreCommandException("Imported attribute observations must uniquely belong to an attribute reading and recorded repeat in the same import. Existing frozen evidence cannot be extended in place; revise the owning calibration.");
        }
    }

    private void AppendAttributeReadings(SqliteTransaction tx, string command, string readingId,
        int? repeat, TestPointKind kind, AttributeReadingInput? pair)
    {
        // No observation is valid for any point kind. Observations only fail on a non-attribute
        // point.
        if (pair is null)
        {
            return;
        }
        if (kind != TestPointKind.Attribute)
        {
            throw new InvalidStoreCommandException("Before/after attribute observations belong to an attribute point, not a numeric point.");
        }
        ValidateAttributeInput(pair);
        var id = NewRevisionId("reading-attributes");
        InsertValidatedRow(tx, command, new ReadingAttributePair
        {
            RevisionId = id,
            EntityId = id,
            ExternalKey = id,
            ReadingRevisionId = readingId,
            RepeatNumber = repeat,
            AsFound = pair.AsFound,
            AsLeft = pair.AsLeft
        });
    }

    private static void ValidateAttributeInput(AttributeReadingInput pair)
    {
        // The null-conditionals make the comparisons false for a null pair or a null side, so
        // those pass. Only text over 25,000 characters is rejected.
        if (pair?.AsFound?.Length > 25_000 || pair?.AsLeft?.Length > 25_000)
        {
            throw new InvalidStoreCommandException("An attribute observation is too long (maximum 25,000 characters).");
        }
    }

    public IssuedCalibrationCertificate IssueCalibrationCertificate(CertificateIssueInput input,
        ActorSnapshot actor, Func<CertificateRenderInput, byte[]> render,
        string? verifiedLicenseCompany = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        ArgumentNullException.ThrowIfNull(render);
        // A SHA-256 digest in hex is 64 characters, so any other length cannot be a reviewed
        // evidence hash.
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.CalibrationRevisionId) ||
            input.EvidenceSha256?.Length != 64)
        {
            throw new InvalidStoreCommandException("Review the saved calibration before issuing its certificate.");
        }
        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, actor, false);
        var id = "certificate-issue:" + input.RequestId.ToString("D");
        // A lost response is safe to retry: return the already-issued PDF instead of consuming another number.
        // Any material difference under the same request id rolls this command back so no number is skipped.
        var saved = StoreReader.FindIssuedCertificates(connection, tx, id,
            input.CalibrationRevisionId);
        // A retry with the same request id returns the stored certificate only if calibration,
        // evidence hash, issuer identity and replacement status all match. Otherwise the throw
        // disposes the uncommitted transaction, so no number is consumed.
        var existing = saved.SingleOrDefault(c => c.RevisionId == id);
        if (existing != null)
        {
            if (existing.ReplacesCertificateId != null ||
                existing.CalibrationRevisionId != input.CalibrationRevisionId ||
                existing.EvidenceSha256 != input.EvidenceSha256 ||
                existing.IssuerWindowsSid != actor.WindowsSid ||
                existing.IssuerAccountRevisionId != actor.AccountRevisionId)
            {
                throw new InvalidStoreCommandException("This issuance request already belongs to different evidence or another issuer.");
            }
            return existing;
        }
        // Each calibration revision gets at most one certificate through this path. A new request
        // id for an already certified revision is refused.
        if (saved.Any(c => c.CalibrationRevisionId == input.CalibrationRevisionId))
        {
            throw new InvalidStoreCommandException("This saved revision already has a certificate. Refresh the list to preview or save its original PDF.");
        }
        var evidence = StoreReader.ReadCalibrationEvidence(connection, tx, input.CalibrationRevisionId);
        if (verifiedLicenseCompany != null)
        {
            // The licence name is substituted before hashing, so the caller's EvidenceSha256 must
            // have been computed with the same substitution.
            evidence = evidence with { Shop = evidence.Shop with { LicensedToDisplayName = verifiedLicenseCompany } };
        }
        if (StoreReader.CertificateIneligibility(evidence) is { } reason)
        {
            throw new InvalidStoreCommandException(reason);
        }
        var serializedEvidence = JsonSerializer.Serialize(evidence);
        // The caller's hash must match the evidence as serialized now. Any change since review
        // aborts before a number is taken.
        if (StoreReader.CertificateHash(serializedEvidence) != input.EvidenceSha256)
        {
            throw new InvalidStoreCommandException("The saved record, supporting evidence or shop settings changed. Close and review the certificate again.");
        }
        var command = StoreSchema.InsertAction(connection, tx, actor, "calibration.certificate-issue", "1",
            null, "accepted", null, input.RequestId.ToString("D"));
        var issued = CreateIssuedCertificate(tx, command, input, actor, render, evidence);
        CommitDomainCommand(tx);
        return issued;
    }

    private IssuedCalibrationCertificate CreateIssuedCertificate(SqliteTransaction tx, string command,
        CertificateIssueInput input, ActorSnapshot actor, Func<CertificateRenderInput, byte[]> render,
        CalibrationEvidenceSnapshot evidence, IssuedCalibrationCertificate? replaces = null,
        string? replacementReason = null)
    {
        var id = "certificate-issue:" + input.RequestId.ToString("D");
        // Without a stored sequence, numbering starts at value 1 with prefix "CERT-" and width 6.
        // The lookup may pass over numbers already in use. The stored next value is therefore its
        // FollowingValue, not the old value plus one.
        var sequence = StoreReader.CertificateSequence(ReadCurrentRows<NumberSequenceRevision>(tx));
        var prefix = sequence?.Prefix ?? "CERT-";
        var padWidth = sequence?.PadWidth ?? 6;
        var expector = sequence?.NextValue ?? 1;
        StoreReader.ValidateCertificateNumbering(new CertificateNumberingInput(sequence?.RevisionId, prefix, padWidth, expector.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        var preview = StoreReader.FindAvailableCertificateNumber(connection, tx, prefix, padWidth, expector);
        var number = preview.Number;
        expector = long.Parse(preview.FollowingValue, System.Globalization.CultureInfo.InvariantCulture);
        // One timestamp goes into the PDF, the number record and the certificate, so all three
        // agree.
        var recordedAt = DateTimeOffset.UtcNow;
        // Rendering happens before any row is written. A renderer exception or a rejected PDF
        // leaves nothing committed.
        var pdf = render(new CertificateRenderInput(evidence, number, recordedAt, actor.DisplayName, replaces?.CertificateNumber, replacementReason));
        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes. The "%PDF-" header check rejects
        // output that is not a PDF.
        if (pdf.Length > 25 * 1024 * 1024 || !pdf.AsSpan().StartsWith("%PDF-"u8))
        {
            throw new InvalidStoreCommandException("The generated certificate is not a supported PDF or exceeds 25 MiB. Nothing was issued.");
        }
        var hash = Convert.ToHexString(SHA256.HashData(pdf));
        // The content id is derived from the hash, so byte-identical PDFs map to the same content
        // id.
        var contentId = "certificate-pdf:" + hash;
        InsertRow(tx, command, typeof(AttachmentContent), new AttachmentContent
        {
            RevisionId = contentId,
            EntityId = contentId,
            ExternalKey = contentId,
            ContentSha256 = hash,
            ByteLength = pdf.Length,
            Bytes = pdf
        }, true);
        var nextId = id + ":sequence";
        // The new revision supersedes the current one and keeps its entity and external key, so
        // the sequence stays one entity. The first issuance creates it under this request's id.
        InsertValidatedRow(tx, command, new NumberSequenceRevision
        {
            RevisionId = nextId,
            EntityId = sequence?.EntityId ?? nextId,
            ExternalKey = sequence?.ExternalKey ?? nextId,
            SupersedesRevisionId = sequence?.RevisionId,
            ShopRevisionId = evidence.Shop.RevisionId,
            Purpose = "certificate",
            Prefix = prefix,
            NextValue = expector,
            PadWidth = padWidth,
            GapsAllowed = sequence?.GapsAllowed ?? true
        });
        var numberId = id + ":number";
        InsertValidatedRow(tx, command, new CertificateNumberRecord
        {
            RevisionId = numberId,
            EntityId = numberId,
            ExternalKey = numberId,
            ShopRevisionId = evidence.Shop.RevisionId,
            CalibrationRevisionId = input.CalibrationRevisionId,
            CertificateNumber = number,
            State = "issued",
            RecordedAtUtc = recordedAt
        });
        // Every character other than ASCII letters, digits, '-' and '_' becomes '_'. For example,
        // "CERT/12 A" becomes "CERT_12_A".
        var safe = new string(number.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        var issuedCertificate = new IssuedCalibrationCertificate
        {
            RevisionId = id,
            EntityId = id,
            ExternalKey = id,
            CalibrationRevisionId = input.CalibrationRevisionId,
            CertificateNumberRevisionId = numberId,
            CertificateNumber = number,
            Filename = "Certificate-" + safe + ".pdf",
            PdfSha256 = hash,
            EvidenceJson = JsonSerializer.Serialize(evidence),
            EvidenceSha256 = input.EvidenceSha256,
            IssuedBy = actor.DisplayName,
            IssuerWindowsSid = actor.WindowsSid,
            IssuerAccountRevisionId = actor.AccountRevisionId,
            IssuedAtUtc = recordedAt,
            RendererVersion = replaces == null ? "calibration-certificate-2" : "calibration-certificate-3",
            ReplacesCertificateId = replaces?.RevisionId,
            ReplacementReason = replacementReason
        };
        InsertValidatedRow(tx, command, issuedCertificate);
        InsertActionTarget(tx, command, "IssuedCalibrationCertificate", id, id);
        InsertActionTarget(tx, command, "CalibrationRevision", evidence.Facts.EntityId,
            evidence.Facts.RevisionId);
        return issuedCertificate;
    }

    private void DemandCorrectionRetry(SqliteTransaction tx, string revisionId, ActorSnapshot requester, CalibrationCorrectionAuthorization? approval)
    {
        // With no earlier correction request for this revision, the save was recorded unapproved,
        // and an approval cannot be added afterwards.
        var previous = ReadRows<ManagerApprovalRequest>(tx, false).SingleOrDefault(r =>
            r.CalibrationRevisionId == revisionId && r.Kind == "correction");
        if (previous == null)
        {
            if (approval != null) throw new InvalidStoreCommandException("This Save was already recorded without that approval. Its attribution cannot be changed.");
            return;
        }
        // Single throws unless exactly one decision exists for the request.
        var decision = ReadRows<ManagerApprovalDecision>(tx, false).Single(d => d.RequestRevisionId == previous.RevisionId);
        // The retry must carry the same review hash, the same requester and the same deciding
        // manager as the stored approval.
        if (approval == null || previous.RequestHash != approval.ReviewHash ||
            previous.RequesterAccountRevisionId != requester.AccountRevisionId ||
            previous.RequesterWindowsSid != requester.WindowsSid || decision.ManagerAccountRevisionId != approval.Manager.AccountRevisionId)
        {
            throw new InvalidStoreCommandException("This Save was already approved for different content or people. Its recorded approval cannot be changed.");
        }
        // The manager must still qualify as a manager at retry time.
        DemandManager(tx, approval.Manager.AccountRevisionId);
    }

    private void AppendCorrectionApproval(SqliteTransaction tx, string command, CalibrationRecordInput input,
        CalibrationRevision candidate, GageRevision gage, ActorSnapshot requester,
        CalibrationCorrectionReview review, CalibrationCorrectionAuthorization approval)
    {
        var account = DemandManager(tx, approval.Manager.AccountRevisionId ?? "");
        // Deriving the id from the request id gives a retried save the same approval id.
        var id = "correction-approval:" + input.RequestId.ToString("D");
        var request = new ManagerApprovalRequest
        {
            RevisionId = id,
            EntityId = id,
            ExternalKey = id,
            Kind = "correction",
            CalibrationRevisionId = candidate.RevisionId,
            GageRevisionId = gage.RevisionId,
            FilesVersion = AttachmentIntake.Version(ReadCurrentRows<AttachmentLink>(tx)
                .Where(l => l.TargetRevisionId == candidate.RevisionId && l.Purpose != "gage_photo")),
            SnapshotJson = review.SnapshotJson,
            RequestHash = review.ReviewHash,
            RequestedBy = requester.DisplayName,
            RequesterWindowsSid = requester.WindowsSid,
            RequesterAccountRevisionId = requester.AccountRevisionId,
            RequestedAtUtc = DateTimeOffset.UtcNow,
            Reason = input.RevisionReason,
            EffectiveOn = input.PerformedOn
        };
        InsertValidatedRow(tx, command, request);
        // The decision is a separate action attributed to the manager. It uses the stored
        // account's display name rather than the one supplied.
        var decisionAction = AccessAction(tx, approval.Manager with { DisplayName = account.DisplayName },
            "calibration.correction-approve", input.RevisionReason);
        InsertValidatedRow(tx, decisionAction, new ManagerApprovalDecision
        {
            RevisionId = id + ":decision",
            EntityId = id + ":decision",
            ExternalKey = id + ":decision",
            RequestRevisionId = id,
            ManagerAccountRevisionId = account.RevisionId,
            ManagerName = account.DisplayName,
            Decision = "approve",
            Reason = input.RevisionReason,
            DecidedAtUtc = DateTimeOffset.UtcNow
        });
        InsertActionTarget(tx, decisionAction, nameof(CalibrationRevision), candidate.EntityId,
            candidate.RevisionId);
    }
}
