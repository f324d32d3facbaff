using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public enum EvidenceSourceKind
{
    Existing, Manual, FileReading, FileIndication, CameraImage
}

public sealed record EvidenceCandidate(
    EvidenceSourceKind Kind,
    string ExternalKey,
    string Label,
    string Campaign,
    string PartId,
    string Characteristic,
    string Actual,
    string Limits,
    DateOnly SourceDate,
    string OutcomeEffect,
    string? Inspector);

/// <summary>
/// All defaults give a blank review. An empty cause passes the cause check.
/// </summary>
public sealed record AffectedWorkReviewInput(
    string Cause = "", string? CauseDetails = null,
    DateOnly? IncidentOn = null, string? IncidentLocalTime = null, string? KnownGoodCalibrationRevisionId = null,
    DateOnly? ExposureStart = null, string? ExposureStartLocalTime = null, DateOnly? ExposureEnd = null, string? ExposureEndLocalTime = null, string? PeriodRationale = null,
    string? AffectedJobs = null, string? AffectedPartsProducts = null, string? AffectedInspections = null,
    string? Containment = null, string? Reinspection = null, string? Conclusions = null, string? CustomerNotificationReference = null);

public sealed record CalibrationRecordInput(
    string GageUuid,
    DateOnly PerformedOn,
    DateOnly DueOn,
    CalibrationState State,
    string? Outcome,
    string? Inspector,
    string? Observer,
    string Evidence,
    string? ExceptionRationale,
    string? Supersedes,
    string? CorrectionReason,
    IReadOnlyList<string>? FinishedPartReferences = null,
    IReadOnlyList<string>? Indications = null,
    IReadOnlyList<EvidenceCandidate>? SupportingEvidence = null,
    string Repair = "None",
    string? CalibrationReference = null,
    string? AuthorityProcedure = null,
    AffectedWorkReviewInput? AffectedWorkReview = null);

public sealed record CalibrationReferenceInput(
    string ExternalReference,
    DateOnly CertifiedOn,
    DateOnly CurrentUntil,
    string Disposition);

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// 2 MiB, which is 2,097,152 bytes.
    /// </summary>
    public const int MaximumGagePhotoBytes = 2 * 1024 * 1024;

    private readonly SqliteConnection connection;
    private bool disposed;

    /// <summary>Generates and presents this once; only its protected hash is written.</summary>
    public static string NewAccessRecoveryCode()
    {
        // 32 random bytes give 64 uppercase hex characters.
        return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    }

    /// <summary>Creates the first Manager and the required recoverable policy. All later configuration uses existing credentials.</summary>
    public AccessAccountView SetupAccess(AccessSetupInput input, ActorSnapshot actor)
    {
        ValidateAccessMode(input.Mode);
        ValidateAccountFields(input.Username, input.DisplayName, "Manager");
        // Defaults to a minimum length of 5 with no letters-and-numbers requirement.
        var rules = input.PasswordRules ?? new PasswordRules(5, false);
        AccessPasswords.Validate(input.Password, rules);
        // Defaults to "managers" administration.
        var businessRules = input.BusinessRules ?? new BusinessRules("managers");
        businessRules.Validate();
        var hash = AccessPasswords.Hash(input.Password);
        var recovery = AccessPasswords.RecoveryHash(input.RecoveryCode);
        using var tx = connection.BeginTransaction();
        var existing = ReadRows<AccessPolicyRevision>(tx, false);
        // Setup runs only while no access policy row exists. Afterwards access changes go through
        // signed-in administration or recovery.
        if (existing.Count > 0) throw new InvalidStoreCommandException("Access has already been configured. Sign in as an authorized company administrator or use your recovery key.");
        var command = AccessAction(tx, actor, "access.setup", "Created the first Manager and configured local access.");
        var accountId = NewRevisionId("account");
        var account = new AccessAccountRevision
        {
            RevisionId = accountId, EntityId = accountId, ExternalKey = accountId,
            Username = input.Username.Trim(), DisplayName = input.DisplayName.Trim(), Role = "Manager", PasswordDigest = hash,
        };
        InsertValidatedRow(tx, command, account);
        // The first Manager becomes an Owner only under "owners" administration and is never given
        // delegated administration.
        AppendAuthority(tx, command, account, grantOwner: businessRules.Administration == "owners", grantAdministration: false);
        AppendAccessPolicy(tx, command, null, input.Mode, recovery, rules, businessRules);
        var view = AccountView(tx, account);
        CommitDomainCommand(tx);
        return view;
    }

    public AccessAccountView AuthenticateAccess(AccessCredentials credentials, ActorSnapshot actor, bool managerOnly = false)
    {
        // The lockout subject comes from the trimmed, upper-cased username. Case variants of one
        // name, and names with no account, share one failure count.
        var subject = AccessPasswords.Subject("account:" + credentials.Username.Trim().ToUpperInvariant());
        using var tx = connection.BeginTransaction();
        DemandAttemptAllowed(tx, subject);
        var account = ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a => a.Username.Equals(credentials.Username.Trim(), StringComparison.OrdinalIgnoreCase));
        // When no account matches, this fixed placeholder digest is still verified so the password
        // check runs either way. The `account is not null` test below keeps a missing account from
        // ever being accepted.
        var digest = account?.PasswordDigest ?? "pbkdf2-sha256:600000:AAAAAAAAAAAAAAAAAAAAAA==:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        var valid = AccessPasswords.Verify(credentials.Password, digest) && account is not null && !account.Disabled && (!managerOnly || account.Role == "Manager");
        AppendAccessAttempt(tx, actor, subject, valid);
        var view = valid ? AccountView(tx, account!) : null;
        // Commit before throwing so the recorded failed attempt persists. Disposing the
        // transaction uncommitted would roll it back and the lockout would never count it.
        CommitDomainCommand(tx);
        if (!valid) throw new InvalidStoreCommandException(managerOnly ? "Manager credentials were not accepted." : "Username or password was not accepted.");
        return view!;
    }

    public AccessAccountView SaveAccessAccount(AccessAccountInput input, string managerRevision, ActorSnapshot actor)
    {
        ValidateAccountFields(input.Username, input.DisplayName, input.Role);
        var digest = string.IsNullOrEmpty(input.Password) ? null : AccessPasswords.Hash(input.Password);
        using var tx = connection.BeginTransaction();
        var administrator = DemandAdministrator(tx, managerRevision, actor);
        var businessRules = ReadBusinessRules(tx);
        if (digest is not null) AccessPasswords.Validate(input.Password, ReadPasswordRules(tx));
        var accounts = ReadCurrentRows<AccessAccountRevision>(tx);
        var prior = accounts.SingleOrDefault(a => a.EntityId == input.EntityId);
        var priorView = prior is null ? null : AccountView(tx, prior);
        var requestedOwner = input.IsOwner ?? priorView?.IsOwner ?? false;
        var requestedAdministration = input.CanAdministerUsers ?? priorView?.CanAdministerUsers ?? false;
        // Under "owners" administration a non-Owner, including a null administrator, cannot grant
        // ownership. They also cannot edit an Owner account or change the delegation flag from its
        // prior value.
        if (businessRules.Administration == "owners" && administrator?.IsOwner != true && (requestedOwner || priorView?.IsOwner == true || requestedAdministration != (priorView?.CanAdministerUsers ?? false)))
            throw new InvalidStoreCommandException("Only an Owner can change Owner accounts or delegate account administration.");
        // Disabling or demoting the only enabled Owner is refused. Every other account's authority
        // is read to look for another Owner.
        if (businessRules.Administration == "owners" && priorView is { IsOwner: true, Disabled: false } && (input.Disabled || !requestedOwner) && !accounts.Any(a => a.EntityId != prior!.EntityId && !a.Disabled && AccountView(tx, a).IsOwner))
            throw new InvalidStoreCommandException("Keep an enabled Owner, transfer ownership first, or deliberately choose a more open administration policy.");
        // Create needs both EntityId and ExpectedRevisionId null. Revise needs both set, with
        // ExpectedRevisionId still current. An EntityId that matches no account is refused here
        // too.
        if ((input.EntityId is null) != (input.ExpectedRevisionId is null) || input.EntityId is not null && prior?.RevisionId != input.ExpectedRevisionId) throw new InvalidStoreCommandException("The account changed. Refresh Accounts before saving.");
        // Usernames are unique case-insensitively across all current accounts, disabled ones
        // included.
        if (accounts.Any(a => a.EntityId != input.EntityId && a.Username.Equals(input.Username.Trim(), StringComparison.OrdinalIgnoreCase))) throw new InvalidStoreCommandException("That username is already reserved, including for disabled accounts.");
        if (prior is null && digest is null) throw new InvalidStoreCommandException("A new account needs a password.");
        // Under "managers" administration, disabling or demoting the last enabled Manager is
        // refused.
        if (businessRules.Administration == "managers" && (input.Disabled || input.Role != "Manager") && prior is { Disabled: false, Role: "Manager" } && !accounts.Any(a => a.EntityId != prior.EntityId && !a.Disabled && a.Role == "Manager")) throw new InvalidStoreCommandException("Keep at least one enabled Manager account.");
        var revision = NewRevisionId("account");
        // With no new password the prior digest is kept. The new-account check above ensures prior
        // exists in that case.
        var next = new AccessAccountRevision { RevisionId = revision, EntityId = prior?.EntityId ?? revision, ExternalKey = revision, SupersedesRevisionId = prior?.RevisionId, Username = input.Username.Trim(), DisplayName = input.DisplayName.Trim(), Role = input.Role, Disabled = input.Disabled, PasswordDigest = digest ?? prior!.PasswordDigest };
        var command = AccessAction(tx, actor, "access.account", "Created or revised a local account; previous attribution is preserved.");
        InsertValidatedRow(tx, command, next);
        AppendAuthority(tx, command, next, requestedOwner, requestedAdministration);
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).Single();
        // Runs after the new revision is inserted, so it sees the result. A failure rolls the
        // whole save back.
        DemandReachableAdministration(tx, businessRules, policy.Mode);
        var view = AccountView(tx, next);
        CommitDomainCommand(tx);
        return view;
    }

    public void SetAccessMode(string mode, string expectedPolicy, string managerRevision, ActorSnapshot actor, PasswordRules? passwordRules = null)
    {
        ValidateAccessMode(mode);
        using var tx = connection.BeginTransaction();
        DemandAdministrator(tx, managerRevision, actor);
        var current = ReadCurrentRows<AccessPolicyRevision>(tx).Single();
        if (current.RevisionId != expectedPolicy) throw new InvalidStoreCommandException("The access policy changed. Refresh before saving.");
        var rules = passwordRules ?? ReadPasswordRules(tx);
        rules.Validate();
        DemandReachableAdministration(tx, ReadBusinessRules(tx), mode);
        var command = AccessAction(tx, actor, "access.policy", $"Access mode: {mode}; new passwords: minimum {rules.MinimumLength}, letters and numbers required: {rules.RequireLettersAndNumbers}. Existing passwords retained.");
        // The recovery digest carries over unchanged. Business rules are not passed, so the
        // current ones are re-read and re-stored with the new policy revision.
        AppendAccessPolicy(tx, command, current, mode, current.RecoveryDigest, rules);
        CommitDomainCommand(tx);
    }

    public void ChangeAccessPassword(string accountRevision, string newPassword, ActorSnapshot actor)
    {
        var digest = AccessPasswords.Hash(newPassword);
        using var tx = connection.BeginTransaction();
        AccessPasswords.Validate(newPassword, ReadPasswordRules(tx));
        var account = ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a => a.RevisionId == accountRevision && !a.Disabled)
            ?? throw new InvalidStoreCommandException("Sign in again before changing your password.");
        var command = AccessAction(tx, actor, "access.password", "Changed a local password; existing sessions are invalidated.");
        // The copy keeps EntityId, role and other fields. It gets a new revision id, so lookups by
        // the old revision no longer find a current account.
        var next = account with { RevisionId = NewRevisionId("account"), SupersedesRevisionId = account.RevisionId, PasswordDigest = digest };
        // Authority rows are keyed by account revision, so they must be copied to the new revision
        // or its rights would be lost.
        InsertValidatedRow(tx, command, next); CopyAuthority(tx, command, account, next);
        CommitDomainCommand(tx);
    }

    /// <summary>Verifies and rotates the company recovery key before issuing the replacement Manager. The caller must save and confirm the new code.</summary>
    public AccessAccountView RecoverAccess(string recoveryCode, AccessSetupInput replacement, ActorSnapshot actor)
    {
        ValidateAccountFields(replacement.Username, replacement.DisplayName, "Manager");
        var accountDigest = AccessPasswords.Hash(replacement.Password);
        var newRecoveryDigest = AccessPasswords.RecoveryHash(replacement.RecoveryCode);
        var attemptedDigest = AccessPasswords.RecoveryHash(recoveryCode);
        string policyRevision;
        // The key is checked and the attempt recorded in its own transaction. The backup below is
        // then taken outside any transaction.
        using (var check = connection.BeginTransaction())
        {
            DemandAttemptAllowed(check, "recovery");
            var current = ReadCurrentRows<AccessPolicyRevision>(check).SingleOrDefault() ?? throw new InvalidStoreCommandException("Access has not been configured.");
            // Both digests are decoded from hex, so the stored digest must be hex. FixedTimeEquals
            // takes the same time wherever the bytes differ and returns false when lengths differ.
            var valid = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(attemptedDigest), Convert.FromHexString(current.RecoveryDigest));
            AppendAccessAttempt(check, actor, "recovery", valid);
            if (!valid)
            {
                // As with sign-in, the refused attempt is committed before throwing so it counts
                // toward the lockout.
                CommitDomainCommand(check);
                throw new InvalidStoreCommandException("The recovery key was not accepted. Check the key for this database/backup. If a previous recovery may have succeeded, try signing in with the new password first.");
            }
            AccessPasswords.Validate(replacement.Password, ReadPasswordRules(check));
            // The replacement code must differ from the stored one so the key really rotates. It
            // is checked before the backup so a doomed request makes none, and checked again after
            // re-reading.
            if (newRecoveryDigest == current.RecoveryDigest) throw new InvalidStoreCommandException("Save a newly generated recovery code before recovery.");
            policyRevision = current.RevisionId;
            CommitDomainCommand(check);
        }
        var backup = BackupBeforeAccessRecovery(actor);
        using var tx = connection.BeginTransaction();
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault() ?? throw new InvalidStoreCommandException("Access has not been configured.");
        // The policy revision is compared with the one seen before the backup. A policy saved
        // during the backup aborts recovery instead of rotating a key the caller no longer holds.
        if (policy.RevisionId != policyRevision) throw new InvalidStoreCommandException("The recovery settings changed during backup. No access reset was made; start again with the current key.");
        var passwordRules = ReadPasswordRules(tx);
        AccessPasswords.Validate(replacement.Password, passwordRules);
        if (newRecoveryDigest == policy.RecoveryDigest) throw new InvalidStoreCommandException("Save a newly generated recovery code before recovery.");
        var existing = ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a => a.Username.Equals(replacement.Username.Trim(), StringComparison.OrdinalIgnoreCase));
        var recoveryBusinessRules = ReadBusinessRules(tx);
        var command = AccessAction(tx, actor, "access.recovery", "Used the company recovery key to restore administrative access. Key rotated; all sessions invalidated. Records retained. Verified backup: " + System.IO.Path.GetFileName(backup) + ".");
        var revision = NewRevisionId("account");
        // Reusing the existing EntityId makes the recovered account supersede any account with the
        // same username. Under "owners" administration an existing role is kept. Otherwise the
        // account is always a Manager.
        var account = new AccessAccountRevision { RevisionId = revision, EntityId = existing?.EntityId ?? revision, SupersedesRevisionId = existing?.RevisionId, ExternalKey = revision, Username = replacement.Username.Trim(), DisplayName = replacement.DisplayName.Trim(), Role = recoveryBusinessRules.Administration == "owners" ? existing?.Role ?? "Manager" : "Manager", PasswordDigest = accountDigest };
        InsertValidatedRow(tx, command, account);
        // Under "owners" administration the recovered account is always made an Owner. Otherwise
        // ownership and delegated administration carry over only from a matching existing account.
        AppendAuthority(tx, command, account, recoveryBusinessRules.Administration == "owners" || (existing is not null && AccountView(tx, existing).IsOwner), existing is not null && AccountView(tx, existing).CanAdministerUsers);
        AppendAccessPolicy(tx, command, policy, policy.Mode, newRecoveryDigest, passwordRules);
        var view = AccountView(tx, account);
        CommitDomainCommand(tx);
        return view;
    }

    private AccessAccountRevision DemandManager(SqliteTransaction tx, string revision)
        => ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a => a.RevisionId == revision && !a.Disabled && a.Role == "Manager")
           ?? throw new InvalidStoreCommandException("The Manager account changed or is no longer authorized. Authenticate again.");

    private void DemandRecordAccess(SqliteTransaction tx, ActorSnapshot actor, bool managerOnly = false)
    {
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault();
        var account = actor.AccountRevisionId is null ? null : ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a => a.RevisionId == actor.AccountRevisionId && !a.Disabled);
        // Refused when the given account revision is stale or disabled, when it is a Viewer, or
        // when "accounts" mode has no account. Refused also when a Manager is required and there
        // is a policy whose mode is not "open".
        if ((actor.AccountRevisionId is not null && account is null) || account?.Role == "Viewer" || (policy?.Mode == "accounts" && account is null) || (managerOnly && policy is not null && policy.Mode != "open" && account?.Role != "Manager"))
            throw new InvalidStoreCommandException("Your current access does not permit this change. Sign in with the required account; your draft has not been saved.");
        // A stored mode outside the supported three locks all changes.
        if (policy is not null and not { Mode: "open" or "approvals" or "accounts" })
            throw new InvalidStoreCommandException("Unknown access policy; changes are locked.");
    }
    private static void ValidateAccessMode(string mode)
    {
        if (mode is not ("open" or "approvals" or "accounts")) throw new InvalidStoreCommandException("Choose a supported access mode.");
    }
    private static void ValidateAccountFields(string username, string name, string role)
    {
        // Usernames are up to 80 characters and names up to 160. Both must be non-blank and free
        // of control characters.
        if (string.IsNullOrWhiteSpace(username) || username.Length > 80 || username.Any(char.IsControl) || string.IsNullOrWhiteSpace(name) || name.Length > 160 || name.Any(char.IsControl) || role is not ("Manager" or "User" or "Viewer"))
            throw new InvalidStoreCommandException("Enter a username (up to 80 characters), name (up to 160), and Manager, User or Viewer role.");
    }
    private string AccessAction(SqliteTransaction tx, ActorSnapshot actor, string kind, string reason)
        => StoreSchema.InsertAction(connection, tx, actor, kind, "1", null, "accepted", reason, null, null);
    private PasswordRules ReadPasswordRules(SqliteTransaction tx)
        => PasswordRules.Resolve(ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault(), ReadRows<AccessPasswordRules>(tx, false));
    private void AppendAccessPolicy(SqliteTransaction tx, string command, AccessPolicyRevision? prior, string mode, string recovery, PasswordRules rules, BusinessRules? businessRules = null)
    {
        var administration = businessRules ?? ReadBusinessRules(tx);
        var revision = NewRevisionId("access-policy");
        // Every policy revision shares the entity id "access-policy". Password and business rules
        // are new rows tied to this policy revision.
        InsertValidatedRow(tx, command, new AccessPolicyRevision { RevisionId = revision, EntityId = "access-policy", ExternalKey = revision, SupersedesRevisionId = prior?.RevisionId, Mode = mode, RecoveryDigest = recovery });
        var rulesRevision = NewRevisionId("password-rules");
        InsertValidatedRow(tx, command, new AccessPasswordRules { RevisionId = rulesRevision, EntityId = rulesRevision, ExternalKey = rulesRevision, PolicyRevisionId = revision, MinimumLength = rules.MinimumLength, RequireLettersAndNumbers = rules.RequireLettersAndNumbers });
        var businessRevision = NewRevisionId("business-rules");
        InsertValidatedRow(tx, command, new AccessBusinessRules { RevisionId = businessRevision, EntityId = businessRevision, ExternalKey = businessRevision, PolicyRevisionId = revision, Administration = administration.Administration });
    }
    private void DemandAttemptAllowed(SqliteTransaction tx, string subject)
    {
        var since = DateTimeOffset.UtcNow.AddMinutes(-1);
        var attempts = ReadRows<AccessAttempt>(tx, false).Where(a => a.AttemptedAtUtc >= since).ToArray();
        // Refuses when there are 5 failures for one subject or 20 failures in total within the
        // last minute. A sixth wrong password for one username within 60 seconds is refused before
        // the password is checked. Successful attempts do not reset the count.
        if (attempts.Count(a => a.SubjectHash == subject && !a.Succeeded) >= 5 || attempts.Count(a => !a.Succeeded) >= 20)
            throw new InvalidStoreCommandException("Too many unsuccessful attempts. Wait one minute before trying again.");
    }
    private void AppendAccessAttempt(SqliteTransaction tx, ActorSnapshot actor, string subject, bool valid)
    {
        var command = AccessAction(tx, actor, "access.authenticate", valid ? "Credentials accepted." : "Credentials refused.");
        var revision = NewRevisionId("access-attempt");
        InsertValidatedRow(tx, command, new AccessAttempt { RevisionId = revision, EntityId = revision, ExternalKey = revision, SubjectHash = subject, Succeeded = valid, AttemptedAtUtc = DateTimeOffset.UtcNow });
    }
    private void AppendAffectedWorkReview(SqliteTransaction tx, string commandId, CalibrationRecordInput input, CalibrationRevision? previous, CalibrationRevision candidate, bool complete)
    {
        // The review attached to the previous calibration revision carries forward when none is
        // submitted.
        var currentReview = ReadRows<AffectedWorkReviewRevision>(tx, false)
            .SingleOrDefault(r => r.CalibrationRevisionId == previous?.RevisionId);
        var submitted = input.AffectedWorkReview ?? currentReview?.ToInput();
        // A completed failing calibration always gets a review, blank if nothing was entered.
        if (submitted is null && complete && candidate.Outcome == "Fail") submitted = new();
        if (submitted is null) return;

        // A blank or null cause is allowed while the investigation is open.
        if (submitted.Cause is not (null or "" or "incident" or "drift" or "unknown" or "other")) throw new InvalidStoreCommandException("Choose a supported failure cause, or leave it blank while investigating.");
        // Every string property of the input is checked by reflection, so new text fields are
        // covered without listing them.
        foreach (var text in typeof(AffectedWorkReviewInput).GetProperties().Where(p => p.PropertyType == typeof(string)).Select(p => p.GetValue(submitted) as string))
            if (text is not null && text.Length > 25000) throw new InvalidStoreCommandException("An affected-work review field is too long (maximum 25,000 characters).");
        // A time needs its date and must be 24-hour HH:mm or HH:mm:ss. For example, "14:30" passes
        // and "2:30 PM" fails.
        foreach (var (date, time) in new[] { (submitted.IncidentOn, submitted.IncidentLocalTime), (submitted.ExposureStart, submitted.ExposureStartLocalTime), (submitted.ExposureEnd, submitted.ExposureEndLocalTime) })
            if (!string.IsNullOrWhiteSpace(time) && (!date.HasValue || !TimeOnly.TryParseExact(time, ["HH:mm", "HH:mm:ss"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _)))
                throw new InvalidStoreCommandException("Each review time needs a date and a shop-local HH:mm or HH:mm:ss value.");
        // Date comparison with a missing date is false, so open-ended periods pass. On the same
        // day, times are compared. For example, a start of 14:30 and an end of 09:00 is refused.
        // Parse is used here only after the format check above.
        if (submitted.ExposureStart > submitted.ExposureEnd
            || (submitted.ExposureStart == submitted.ExposureEnd && submitted.ExposureStart.HasValue && !string.IsNullOrWhiteSpace(submitted.ExposureStartLocalTime) && !string.IsNullOrWhiteSpace(submitted.ExposureEndLocalTime) && TimeOnly.Parse(submitted.ExposureStartLocalTime!, System.Globalization.CultureInfo.InvariantCulture) > TimeOnly.Parse(submitted.ExposureEndLocalTime!, System.Globalization.CultureInfo.InvariantCulture)))
            throw new InvalidStoreCommandException("The exposure period must end on or after it starts.");
        if (submitted.KnownGoodCalibrationRevisionId is { } knownGoodId)
        {
            var knownGood = ReadRows<CalibrationRevision>(tx, false).SingleOrDefault(r => r.RevisionId == knownGoodId);
            var gage = ReadRows<GageRevision>(tx, false).ToDictionary(r => r.RevisionId);
            // The known-good point must be a completed Pass of the same gage. It must belong to a
            // different calibration entity and have been performed on or before this one.
            if (knownGood is null || knownGood.State != CalibrationState.Completed || !knownGood.Outcome.Equals("Pass", StringComparison.OrdinalIgnoreCase)
                || gage[knownGood.GageRevisionId].GageUuid != input.GageUuid || knownGood.EntityId == candidate.EntityId || knownGood.PerformedOn > input.PerformedOn)
                throw new InvalidStoreCommandException("The known-good point must be an earlier passing calibration or verification of this same gage.");
        }

        var review = new AffectedWorkReviewRevision
        {
            RevisionId = NewRevisionId("affected-work"), EntityId = currentReview?.EntityId ?? candidate.EntityId + ":affected-work",
            ExternalKey = candidate.RevisionId + ":affected-work", SupersedesRevisionId = currentReview?.RevisionId, CalibrationRevisionId = candidate.RevisionId,
            Cause = submitted.Cause, CauseDetails = submitted.CauseDetails, IncidentOn = submitted.IncidentOn, IncidentLocalTime = submitted.IncidentLocalTime,
            KnownGoodCalibrationRevisionId = submitted.KnownGoodCalibrationRevisionId, ExposureStart = submitted.ExposureStart, ExposureStartLocalTime = submitted.ExposureStartLocalTime,
            ExposureEnd = submitted.ExposureEnd, ExposureEndLocalTime = submitted.ExposureEndLocalTime, PeriodRationale = submitted.PeriodRationale, AffectedJobs = submitted.AffectedJobs,
            AffectedPartsProducts = submitted.AffectedPartsProducts, AffectedInspections = submitted.AffectedInspections, Containment = submitted.Containment,
            Reinspection = submitted.Reinspection, Conclusions = submitted.Conclusions, CustomerNotificationReference = submitted.CustomerNotificationReference,
        };
        InsertValidatedRow(tx, commandId, review);
        InsertActionTarget(tx, commandId, nameof(AffectedWorkReviewRevision), review.EntityId, review.RevisionId);
    }
    private BusinessRules ReadBusinessRules(SqliteTransaction tx)
        => BusinessRules.Resolve(ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault(), ReadRows<AccessBusinessRules>(tx, false));
    private AccessAccountView AccountView(SqliteTransaction tx, AccessAccountRevision account)
        => StoreReader.AccountView(account, ReadRows<AccessAccountAuthority>(tx, false).SingleOrDefault(a => a.AccountRevisionId == account.RevisionId));
    private AccessAccountView? DemandAdministrator(SqliteTransaction tx, string? revision, ActorSnapshot actor, bool ownershipChange = false)
    {
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault();
        var rules = ReadBusinessRules(tx);
        var account = revision is null ? null : ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a => a.RevisionId == revision && !a.Disabled);
        var administrator = account is null ? null : AccountView(tx, account);
        // A supplied revision that is not a current enabled account is refused. Ownership changes
        // under "owners" administration need an Owner.
        if ((revision is not null && administrator is null) || !rules.CanAdminister(administrator!, policy?.Mode ?? "open") || (rules.Administration == "owners" && ownershipChange && administrator?.IsOwner != true))
            throw new InvalidStoreCommandException(rules.Administration == "owners"
                ? (ownershipChange ? "Authenticate an enabled company Owner to change ownership or recovery settings." : "Authenticate an enabled Owner or delegated account administrator.")
                : rules.Administration == "open" ? "Current editor access is required to administer this database." : "Authenticate an enabled Manager to administer this database.");
        // "open" administration still needs the actor's ordinary record access.
        if (rules.Administration == "open") DemandRecordAccess(tx, actor);
        return administrator;
    }
}
