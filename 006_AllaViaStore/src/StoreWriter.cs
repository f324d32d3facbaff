/*
 * Enforces local sign-in and access administration for a calibration database and records
 * affected-work reviews. Every change is written as a new revision row. Each public method begins
 * one transaction, reads the current policy, account and authority rows through shared helpers,
 * checks permissions and the revision ids the caller last saw, appends rows tagged with an action
 * id from AccessAction, and commits through CommitDomainCommand. A throw before the commit leaves
 * the transaction uncommitted, so disposing it discards the partial writes. Authentication and
 * recovery call DemandAttemptAllowed first and record every outcome with AppendAccessAttempt,
 * committing even on refusal so failures keep counting. AppendAccessPolicy always writes a policy
 * row together with its password-rule and business-rule rows, which ReadPasswordRules and
 * ReadBusinessRules later resolve.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Owns the writable connection to one AllaVia database.
/// </summary>
public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// 2,097,152 bytes is 2 × 1024 × 1024, so this limit is 2 MiB.
    /// </summary>
    public const int MaximumGagePhotoBytes = 2097152;
    /// <summary>
    /// Each public method begins and commits its own transaction on this one connection, and every
    /// private helper receives that transaction as tx instead of beginning another.
    /// </summary>
    private readonly SqliteConnection connection;
    private bool disposed;

    /// <summary>
    /// Create a protected access policy and initial Manager account.
    /// No policy revision exists until this succeeds; Open mode therefore
    /// remains the only first-run permission path.
    /// </summary>
    public AccessAccountView SetupAccess(AccessSetupInput input, ActorSnapshot actor)
    {
        ValidateAccessMode(input.Mode);
        ValidateAccountFields(input.Username, input.DisplayName, "Manager");
        // Defaults apply when the caller omits rules, and the password is checked against the same
        // rules object that is then stored with the first policy revision.
        var rules = input.PasswordRules ?? new PasswordRules(5, false);
        AccessPasswords.Validate(input.Password, rules);
        var businessRules = input.BusinessRules ?? new BusinessRules("managers");
        businessRules.Validate();
        // Both digests are computed before the transaction begins, so only the row writes happen
        // inside it.
        var passwordDigest = AccessPasswords.Hash(input.Password);
        var recoveryDigest = AccessPasswords.RecoveryHash(input.RecoveryCode);
        using var tx = connection.BeginTransaction();
        // Any policy revision blocks setup, whether it is current or superseded, so setup can
        // succeed only once per database.
        if (ReadRows<AccessPolicyRevision>(tx).Count != 0)
            throw new InvalidStoreCommandException("Access has already been configured. Sign in as an authorized company administrator or use your recovery key.");
        var command = AccessAction(tx, actor, "access.setup",
            "Created the first Manager and configured local access.");
        // A brand-new account uses one id as its revision, entity and external key; later
        // revisions keep this EntityId and receive new revision ids.
        var accountId = NewRevisionId("account");
        var account = new AccessAccountRevision
        {
            RevisionId = accountId,
            EntityId = accountId,
            ExternalKey = accountId,
            Username = input.Username.Trim(),
            DisplayName = input.DisplayName.Trim(),
            Role = "Manager",
            PasswordDigest = passwordDigest,
        };
        InsertValidatedRow(tx, command, account);
        // Under "owners" administration the first Manager is made an Owner, while any other policy
        // leaves it without the Owner flag; delegated user administration always starts off.
        AppendAuthority(tx, command, account, businessRules.Administration == "owners", false);
        // There is no prior policy, so the first policy revision supersedes nothing and stores the
        // supplied business rules directly.
        AppendAccessPolicy(tx, command, null, input.Mode, recoveryDigest, rules, businessRules);
        // The view is built inside the same transaction, after AppendAuthority, so it already
        // shows the authority just written.
        var view = AccountView(tx, account);
        CommitDomainCommand(tx);
        return view;
    }

    /// <summary>
    /// Verify a named company account. Failed verifications are durable and
    /// throttled. Failures deliberately do not reveal whether a username exists.
    /// </summary>
    public AccessAccountView AuthenticateAccess(AccessCredentials credentials, ActorSnapshot actor,
        bool managerOnly = false)
    {
        var username = credentials.Username.Trim();
        // The subject is built from the trimmed, upper-cased username, so "alice" and " ALICE "
        // both become "account:ALICE" and share one throttle count.
        var subject = AccessPasswords.Subject("account:" + username.ToUpperInvariant());
        using var tx = connection.BeginTransaction();
        // A throttled request throws here, before any password check, and no attempt row is added
        // for it.
        DemandAttemptAllowed(tx, subject);
        var account = ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a =>
            a.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        // Hash even an unknown username so responses and timing do not expose
        // which accounts exist.
        var digest = account?.PasswordDigest ??
            "pbkdf2-sha256:600000:AAAAAAAAAAAAAAAAAAAAAA==:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
        // Verify is the first operand, so the password hash always runs, even for an unknown,
        // disabled or wrong-role account. With managerOnly set, a correct password for a "User"
        // account is still refused.
        var authorized = AccessPasswords.Verify(credentials.Password, digest) && account != null &&
            !account.Disabled && (!managerOnly || account.Role == "Manager");
        // The attempt row stores only the subject value and the result, and it is written whether
        // or not the credentials were accepted.
        AppendAccessAttempt(tx, actor, subject, authorized);
        var view = authorized ? AccountView(tx, account!) : null;
        // The commit comes before the throw so that a refused attempt stays stored and counts
        // toward the one-minute limits.
        CommitDomainCommand(tx);
        if (!authorized)
            throw new InvalidStoreCommandException(managerOnly
                ? "Manager credentials were not accepted."
                : "Username or password was not accepted.");
        return view!;
    }

    /// <summary>
    /// Create a username or revise/disable/rename/re-role an existing account.
    /// Leave the password blank to keep the current credential. The consistency
    /// guard prevents accidentally removing the last administrative path.
    /// </summary>
    public AccessAccountView SaveAccessAccount(AccessAccountInput input, string managerRevision,
        ActorSnapshot actor)
    {
        ValidateAccountFields(input.Username, input.DisplayName, input.Role);
        // The new password is hashed before the transaction, but it is validated only later,
        // inside it, because the password rules are read from the database.
        var replacementPassword = string.IsNullOrEmpty(input.Password)
            ? null : AccessPasswords.Hash(input.Password);
        using var tx = connection.BeginTransaction();
        // The returned authority is null when no managerRevision is given and the business rules
        // still allow administration without a named account.
        var authority = DemandAdministrator(tx, managerRevision, actor);
        var policy = ReadBusinessRules(tx);
        if (replacementPassword != null)
            AccessPasswords.Validate(input.Password, ReadPasswordRules(tx));
        var accounts = ReadCurrentRows<AccessAccountRevision>(tx);
        // A new account has a null EntityId, so prior stays null and the account is created rather
        // than revised.
        var prior = accounts.SingleOrDefault(a => a.EntityId == input.EntityId);
        var priorView = prior == null ? null : AccountView(tx, prior);
        // Each flag is taken from the input first, then from the existing account's authority, and
        // falls back to false.
        var isOwner = input.IsOwner ?? priorView?.IsOwner ?? false;
        var canAdministerUsers = input.CanAdministerUsers ?? priorView?.CanAdministerUsers ?? false;
        if (policy.Administration == "owners")
        {
            // Under "owners" administration, a non-Owner administrator cannot grant or remove
            // ownership, edit an Owner, or change delegation. For example, switching
            // CanAdministerUsers from false to true needs an Owner.
            if (authority?.IsOwner != true && (isOwner ||
                priorView?.IsOwner == true || canAdministerUsers != (priorView?.CanAdministerUsers ?? false)))
                throw new InvalidStoreCommandException(
                    "Only an Owner can change Owner accounts or delegate account administration.");
        }
        // This is the last-Owner guard. If the only enabled Owner is being disabled or stripped of
        // ownership, the save is refused unless another enabled account also holds Owner
        // authority.
        if (policy.Administration == "owners" && priorView is { IsOwner: true, Disabled: false } &&
            (input.Disabled || !isOwner) &&
            !accounts.Any(a => a.EntityId != prior!.EntityId && !a.Disabled && AccountView(tx, a).IsOwner))
            throw new InvalidStoreCommandException(
                "Keep an enabled Owner, transfer ownership first, or deliberately choose a more open administration policy.");
        // New accounts must send neither EntityId nor ExpectedRevisionId, and existing accounts
        // must send both. ExpectedRevisionId must equal the account's current revision, so a stale
        // screen cannot overwrite a newer revision.
        if ((input.EntityId == null) != (input.ExpectedRevisionId == null) ||
            (input.EntityId != null && prior?.RevisionId != input.ExpectedRevisionId))
            throw new InvalidStoreCommandException("The account changed. Refresh Accounts before saving.");
        // Usernames are compared trimmed and case-insensitively against every current account,
        // including disabled ones. Only the account being saved is excluded, so renaming "bob" to
        // "Bob" is allowed.
        if (accounts.Any(a => a.EntityId != input.EntityId &&
            a.Username.Equals(input.Username.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidStoreCommandException("That username is already reserved, including for disabled accounts.");
        if (prior == null && replacementPassword == null)
            throw new InvalidStoreCommandException("A new account needs a password.");
        // Under "managers" administration, the last enabled Manager cannot be disabled or moved to
        // another role.
        if (policy.Administration == "managers" && (input.Disabled || input.Role != "Manager") &&
            prior is { Disabled: false, Role: "Manager" } &&
            !accounts.Any(a => a.EntityId != prior.EntityId && !a.Disabled && a.Role == "Manager"))
            throw new InvalidStoreCommandException("Keep at least one enabled Manager account.");
        var revisionId = NewRevisionId("account");
        // Reaching this point with no new password means prior is non-null, because the earlier
        // check refuses new accounts without one, so prior!.PasswordDigest keeps the old
        // credential.
        var replacement = new AccessAccountRevision
        {
            RevisionId = revisionId,
            EntityId = prior?.EntityId ?? revisionId,
            ExternalKey = revisionId,
            SupersedesRevisionId = prior?.RevisionId,
            Username = input.Username.Trim(),
            DisplayName = input.DisplayName.Trim(),
            Role = input.Role,
            Disabled = input.Disabled,
            PasswordDigest = replacementPassword ?? prior!.PasswordDigest,
        };
        var command = AccessAction(tx, actor, "access.account",
            "Created or revised a local account; previous attribution is preserved.");
        InsertValidatedRow(tx, command, replacement);
        // Authority rows are keyed by account revision, so the new revision needs its own row, or
        // AccountView would find none.
        AppendAuthority(tx, command, replacement, isOwner, canAdministerUsers);
        // This check runs after the rows are inserted so that it sees the proposed state. If it
        // throws, the uncommitted account and authority rows are discarded.
        DemandReachableAdministration(tx, policy, ReadCurrentRows<AccessPolicyRevision>(tx).Single().Mode);
        var view = AccountView(tx, replacement);
        CommitDomainCommand(tx);
        return view;
    }

    /// <summary>
    /// Changes the access mode and optionally the password rules by writing a new policy revision.
    /// The recovery digest carries over unchanged, and stored password digests are left as they
    /// are, so new rules affect only passwords set later.
    /// </summary>
    public void SetAccessMode(string mode, string expectedPolicy, string managerRevision, ActorSnapshot actor,
        PasswordRules? passwordRules = null)
    {
        ValidateAccessMode(mode);
        using var tx = connection.BeginTransaction();
        DemandAdministrator(tx, managerRevision, actor);
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).Single();
        // The caller must name the policy revision it last read, so two concurrent edits cannot
        // both apply.
        if (policy.RevisionId != expectedPolicy)
            throw new InvalidStoreCommandException("The access policy changed. Refresh before saving.");
        var rules = passwordRules ?? ReadPasswordRules(tx);
        rules.Validate();
        // Reachability is tested against the proposed mode before anything is written.
        DemandReachableAdministration(tx, ReadBusinessRules(tx), mode);
        var rulesText = $"new passwords: minimum {rules.MinimumLength}, letters and numbers required: {rules.RequireLettersAndNumbers}";
        var command = AccessAction(tx, actor, "access.policy",
            $"Access mode: {mode}; {rulesText}. Existing passwords retained.");
        // No business rules are passed, so AppendAccessPolicy re-reads the current ones and copies
        // them onto the new policy revision.
        AppendAccessPolicy(tx, command, policy, mode, policy.RecoveryDigest, rules);
        CommitDomainCommand(tx);
    }

    /// <summary>
    /// Self-service password change after signing in.
    /// </summary>
    public void ChangeAccessPassword(string accountRevision, string newPassword, ActorSnapshot actor)
    {
        var newDigest = AccessPasswords.Hash(newPassword);
        using var tx = connection.BeginTransaction();
        AccessPasswords.Validate(newPassword, ReadPasswordRules(tx));
        // Only the exact current, enabled revision is accepted, so a session that still holds a
        // superseded revision id is refused.
        var account = ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a =>
            a.RevisionId == accountRevision && !a.Disabled)
            ?? throw new InvalidStoreCommandException("Sign in again before changing your password.");
        var command = AccessAction(tx, actor, "access.password",
            "Changed a local password; existing sessions are invalidated.");
        // The record copy keeps every other field, including EntityId, username, role and
        // Disabled; only the revision id, the supersession link and the digest change.
        var replacement = account with
        {
            RevisionId = NewRevisionId("account"),
            SupersedesRevisionId = account.RevisionId,
            PasswordDigest = newDigest,
        };
        InsertValidatedRow(tx, command, replacement);
        // AccountView finds authority by account revision id, so the Owner and delegation flags
        // must be copied to the new revision or they would be lost.
        CopyAuthority(tx, command, account, replacement);
        CommitDomainCommand(tx);
    }

    /// <summary>
    /// Restore administrative access with the company recovery key and give a
    /// named Manager a new password. The key is rotated because the setup key
    /// may already exist in external backups or screenshots. Only the local
    /// password is replaced; calibration histories remain attached to the
    /// immutable account identities and previous attribution is preserved.
    /// </summary>
    public AccessAccountView RecoverAccess(string recoveryCode, AccessSetupInput replacement,
        ActorSnapshot actor)
    {
        ValidateAccountFields(replacement.Username, replacement.DisplayName, "Manager");
        var passwordDigest = AccessPasswords.Hash(replacement.Password);
        var replacementKeyDigest = AccessPasswords.RecoveryHash(replacement.RecoveryCode);
        // All three digests are computed before either transaction begins.
        var suppliedKeyDigest = AccessPasswords.RecoveryHash(recoveryCode);
        string expectedPolicy;
        string beforeChangeBackup;
        using (var tx = connection.BeginTransaction())
        {
            // Every recovery attempt shares the single subject "recovery", so five failures within
            // a minute block recovery for everyone.
            DemandAttemptAllowed(tx, "recovery");
            var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault()
                ?? throw new InvalidStoreCommandException("Access has not been configured.");
            // Both digests are decoded from hex and compared in constant time; arrays of different
            // lengths compare as unequal.
            var valid = CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(suppliedKeyDigest), Convert.FromHexString(policy.RecoveryDigest));
            AppendAccessAttempt(tx, actor, "recovery", valid);
            if (!valid)
            {
                // A failed key check is committed before the throw so that the failure stays
                // counted for throttling.
                CommitDomainCommand(tx);
                throw new InvalidStoreCommandException("The recovery key was not accepted. Check the key for this database/backup. If a previous recovery may have succeeded, try signing in with the new password first.");
            }
            AccessPasswords.Validate(replacement.Password, ReadPasswordRules(tx));
            // Recovery refuses to keep the same key. The replacement must be a new key, for
            // example one from NewAccessRecoveryCode.
            if (replacementKeyDigest == policy.RecoveryDigest)
                throw new InvalidStoreCommandException("Save a newly generated recovery key before recovery.");
            // The verified policy revision is remembered so the second transaction can detect any
            // change made while the backup was running.
            expectedPolicy = policy.RevisionId;
            CommitDomainCommand(tx);
        }
        // The backup is taken between the two transactions: after the key is verified and before
        // any account or policy change.
        beforeChangeBackup = BackupBeforeAccessRecovery(actor);
        using var recoveryTx = connection.BeginTransaction();
        var policyNow = ReadCurrentRows<AccessPolicyRevision>(recoveryTx).SingleOrDefault()
            ?? throw new InvalidStoreCommandException("Access has not been configured.");
        // If the policy was revised in the meantime, the verified key may no longer be current, so
        // recovery stops without changing anything.
        if (policyNow.RevisionId != expectedPolicy)
            throw new InvalidStoreCommandException("The recovery settings changed during backup. No access reset was made; start again with the current key.");
        var passwordRules = ReadPasswordRules(recoveryTx);
        // The password and key checks are repeated against the data seen by the second
        // transaction.
        AccessPasswords.Validate(replacement.Password, passwordRules);
        if (replacementKeyDigest == policyNow.RecoveryDigest)
            throw new InvalidStoreCommandException("Save a newly generated recovery key before recovery.");
        // A matching username is revised in place, keeping its EntityId; otherwise a new account
        // entity is created.
        var existingByName = ReadCurrentRows<AccessAccountRevision>(recoveryTx).SingleOrDefault(a =>
            a.Username.Equals(replacement.Username.Trim(), StringComparison.OrdinalIgnoreCase));
        var businessRules = ReadBusinessRules(recoveryTx);
        var command = AccessAction(recoveryTx, actor, "access.recovery",
            "Used the company recovery key to restore administrative access. Key rotated; all sessions invalidated. Records retained. Verified backup: " +
            System.IO.Path.GetFileName(beforeChangeBackup) + ".");
        var accountId = NewRevisionId("account");
        // Under "owners" administration an existing account keeps its role, so a named "User"
        // stays a User. Under any other policy the recovered account is always a Manager.
        var account = new AccessAccountRevision
        {
            RevisionId = accountId,
            EntityId = existingByName?.EntityId ?? accountId,
            SupersedesRevisionId = existingByName?.RevisionId,
            ExternalKey = accountId,
            Username = replacement.Username.Trim(),
            DisplayName = replacement.DisplayName.Trim(),
            Role = businessRules.Administration == "owners" ? existingByName?.Role ?? "Manager" : "Manager",
            PasswordDigest = passwordDigest,
        };
        InsertValidatedRow(recoveryTx, command, account);
        var existingView = existingByName == null ? null : AccountView(recoveryTx, existingByName);
        // Under "owners" administration the recovered account always becomes an Owner; otherwise
        // it keeps whatever Owner flag it had. Delegated administration is carried over from the
        // existing account and is never newly granted.
        AppendAuthority(recoveryTx, command, account,
            businessRules.Administration == "owners" || existingView?.IsOwner == true,
            existingView?.CanAdministerUsers == true);
        // The new policy revision keeps the mode and password rules and stores only the new
        // recovery digest; the business rules are re-read and copied.
        AppendAccessPolicy(recoveryTx, command, policyNow, policyNow.Mode,
            replacementKeyDigest, passwordRules);
        var view = AccountView(recoveryTx, account);
        CommitDomainCommand(recoveryTx);
        return view;
    }

    /// <summary>
    /// Succeeds only for the exact current revision id of an enabled Manager; anything else throws.
    /// </summary>
    private AccessAccountRevision DemandManager(SqliteTransaction tx, string revision) =>
        ReadCurrentRows<AccessAccountRevision>(tx).SingleOrDefault(a =>
            a.RevisionId == revision && !a.Disabled && a.Role == "Manager") ??
            throw new InvalidStoreCommandException("The Manager account changed or is no longer authorized. Authenticate again.");

    /// <summary>
    /// Demand that a named actor account is current and enabled, that Viewers
    /// make no changes, and that the access policy permits the change.
    /// An unauthenticated actor is refused only in accounts mode, or in any
    /// configured non-open mode when a Manager is required.
    /// </summary>
    private void DemandRecordAccess(SqliteTransaction tx, ActorSnapshot actor, bool managerOnly = false)
    {
        // Both lookups tolerate missing rows, so with no policy configured only the Viewer,
        // stale-account and unknown-account checks apply.
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault();
        var account = actor.AccountRevisionId == null ? null : ReadCurrentRows<AccessAccountRevision>(tx)
            .SingleOrDefault(a => a.RevisionId == actor.AccountRevisionId && !a.Disabled);
        // Refused cases are: an account id that no longer matches a current enabled revision, a
        // Viewer, an anonymous actor in "accounts" mode, and a non-Manager when managerOnly is set
        // and the mode is not "open". For example, an anonymous actor in "approvals" mode passes
        // unless managerOnly is set.
        if ((actor.AccountRevisionId != null && account == null) || account?.Role == "Viewer" ||
            (policy?.Mode == "accounts" && account == null) ||
            (managerOnly && policy != null && policy.Mode != "open" && account?.Role != "Manager"))
            throw new InvalidStoreCommandException("Your current access does not permit this change. Sign in with the required account; your draft has not been saved.");
        // A stored mode outside the three known values locks all changes, even for actors who
        // passed the checks above.
        if (policy != null && policy.Mode is not ("open" or "approvals" or "accounts"))
            throw new InvalidStoreCommandException("Unknown access policy; changes are locked.");
    }

    /// <summary>
    /// Accepts only the exact, case-sensitive values "open", "approvals" and "accounts".
    /// </summary>
    private static void ValidateAccessMode(string mode)
    {
        if (mode is not ("open" or "approvals" or "accounts"))
            throw new InvalidStoreCommandException("Choose a supported access mode.");
    }

    /// <summary>
    /// The length limits apply to the untrimmed strings, while callers store trimmed values.
    /// Control characters are refused in both the username and the name.
    /// </summary>
    private static void ValidateAccountFields(string username, string name, string role)
    {
        if (string.IsNullOrWhiteSpace(username) || username.Length > 80 ||
            username.Any(char.IsControl) || string.IsNullOrWhiteSpace(name) ||
            name.Length > 160 || name.Any(char.IsControl) ||
            role is not ("Manager" or "User" or "Viewer"))
            throw new InvalidStoreCommandException("Enter a username (up to 80 characters), name (up to 160), and Manager, User or Viewer role.");
    }

    /// <summary>
    /// Writes an accepted action row and returns its id, which every row inserted for the same
    /// change is tagged with.
    /// </summary>
    private string AccessAction(SqliteTransaction tx, ActorSnapshot actor, string kind, string reason) =>
        StoreSchema.InsertAction(connection, tx, actor, kind, "1", null, "accepted", reason, null, null);

    /// <summary>
    /// The effective rules come from PasswordRules.Resolve, using the current policy, which may be
    /// null, and every stored password-rule row.
    /// </summary>
    private PasswordRules ReadPasswordRules(SqliteTransaction tx) =>
        PasswordRules.Resolve(ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault(),
            ReadRows<AccessPasswordRules>(tx));

    /// <summary>
    /// Writes three rows tied together by the new policy revision id. All policy revisions share
    /// the entity "access-policy", while each password-rule and business-rule row is its own entity
    /// linked through PolicyRevisionId.
    /// </summary>
    private void AppendAccessPolicy(SqliteTransaction tx, string command, AccessPolicyRevision? prior,
        string mode, string recovery, PasswordRules rules, BusinessRules? businessRules = null)
    {
        // When no business rules are passed in, the current ones are copied so that the new policy
        // revision still has its own business-rule row.
        var resolvedBusinessRules = businessRules ?? ReadBusinessRules(tx);
        var id = NewRevisionId("access-policy");
        InsertValidatedRow(tx, command, new AccessPolicyRevision
        {
            RevisionId = id,
            EntityId = "access-policy",
            ExternalKey = id,
            SupersedesRevisionId = prior?.RevisionId,
            Mode = mode,
            RecoveryDigest = recovery,
        });
        var rulesId = NewRevisionId("password-rules");
        InsertValidatedRow(tx, command, new AccessPasswordRules
        {
            RevisionId = rulesId,
            EntityId = rulesId,
            ExternalKey = rulesId,
            PolicyRevisionId = id,
            MinimumLength = rules.MinimumLength,
            RequireLettersAndNumbers = rules.RequireLettersAndNumbers,
        });
        var rulesId2 = NewRevisionId("business-rules");
        InsertValidatedRow(tx, command, new AccessBusinessRules
        {
            RevisionId = rulesId2,
            EntityId = rulesId2,
            ExternalKey = rulesId2,
            PolicyRevisionId = id,
            Administration = resolvedBusinessRules.Administration,
        });
    }

    /// <summary>
    /// Counts only failures from the last minute. For example, four failures for one subject still
    /// pass, but a fifth blocks that subject, and twenty failures across all subjects block
    /// everyone until older ones age out.
    /// </summary>
    private void DemandAttemptAllowed(SqliteTransaction tx, string subject)
    {
        // Failed attempts are counted per subject and overall within the last
        // minute; successful attempts never make earlier failures invisible.
        var since = DateTimeOffset.UtcNow.AddMinutes(-1);
        // Every attempt row is read and then filtered in memory by timestamp.
        var recent = ReadRows<AccessAttempt>(tx).Where(a => a.AttemptedAtUtc >= since).ToArray();
        if (recent.Count(a => a.SubjectHash == subject && !a.Succeeded) >= 5 ||
            recent.Count(a => !a.Succeeded) >= 20)
            throw new InvalidStoreCommandException("Too many unsuccessful attempts. Wait one minute before trying again.");
    }

    /// <summary>
    /// Each attempt is recorded as its own action with a fresh attempt row stamped with the current
    /// UTC time.
    /// </summary>
    private void AppendAccessAttempt(SqliteTransaction tx, ActorSnapshot actor, string subject, bool valid)
    {
        var command = AccessAction(tx, actor, "access.authenticate",
            valid ? "Credentials accepted." : "Credentials refused.");
        var id = NewRevisionId("access-attempt");
        InsertValidatedRow(tx, command, new AccessAttempt
        {
            RevisionId = id,
            EntityId = id,
            ExternalKey = id,
            SubjectHash = subject,
            Succeeded = valid,
            AttemptedAtUtc = DateTimeOffset.UtcNow,
        });
    }

    /// <summary>
    /// Writes or revises the affected-work review attached to a calibration revision. A review
    /// stored for the previous revision is carried forward, and a completed failed calibration with
    /// no review gets an empty one.
    /// </summary>
    private void AppendAffectedWorkReview(SqliteTransaction tx, string commandId, CalibrationRecordInput input,
        CalibrationRevision? previous, CalibrationRevision candidate, bool complete)
    {
        // The review is found through the previous calibration revision, because the new candidate
        // revision has no review yet.
        var current = ReadRows<AffectedWorkReviewRevision>(tx)
            .SingleOrDefault(r => r.CalibrationRevisionId == previous?.RevisionId);
        // Input supplied by the caller replaces the stored review entirely; otherwise the stored
        // review is converted back to input and re-saved against the candidate.
        var supplied = input.AffectedWorkReview
            ?? (current == null ? null : current.ToInput());
        // For example, a completed calibration whose Outcome is "Fail" always ends up with a
        // review row, even if it is blank.
        if (supplied == null && complete && candidate.Outcome == "Fail")
            supplied = new AffectedWorkReviewInput();
        if (supplied == null)
            return;
        // A blank cause is allowed while investigation continues; any other value must be one of
        // the four listed causes.
        if (supplied.Cause is not (null or "" or "incident" or "drift" or "unknown" or "other"))
            throw new InvalidStoreCommandException("Choose a supported failure cause, or leave it blank while investigating.");
        // Reflection applies the 25,000-character limit to every string property of the input, so
        // new text fields are covered automatically.
        foreach (var property in typeof(AffectedWorkReviewInput).GetProperties().Where(p => p.PropertyType == typeof(string)))
            if (property.GetValue(supplied) is string text && text.Length > 25000)
                throw new InvalidStoreCommandException("An affected-work review field is too long (maximum 25,000 characters).");
        foreach (var (date, time) in new[]
        {
            (supplied.IncidentOn, supplied.IncidentLocalTime),
            (supplied.ExposureStart, supplied.ExposureStartLocalTime),
            (supplied.ExposureEnd, supplied.ExposureEndLocalTime),
        })
        {
            // A blank time is always allowed. A non-blank time needs its paired date and must
            // parse as "HH:mm" or "HH:mm:ss", so "7:05" is refused and "07:05" is accepted.
            if (!string.IsNullOrWhiteSpace(time))
            {
                if (date == null || !TimeOnly.TryParseExact(time,
                    new[] { "HH:mm", "HH:mm:ss" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    throw new InvalidStoreCommandException("Each review time needs a date and a shop-local HH:mm or HH:mm:ss value.");
            }
        }
        // Lifted comparisons on nullable dates are false when either side is null, so ordering is
        // checked only when both exposure dates are set. On the same date with both times set, a
        // start of 08:00 and an end of 07:30 is refused.
        if (supplied.ExposureStart > supplied.ExposureEnd ||
            (supplied.ExposureStart == supplied.ExposureEnd && supplied.ExposureStart is DateOnly sameStart &&
             !string.IsNullOrWhiteSpace(supplied.ExposureStartLocalTime) &&
             !string.IsNullOrWhiteSpace(supplied.ExposureEndLocalTime) &&
             TimeOnly.Parse(supplied.ExposureStartLocalTime, CultureInfo.InvariantCulture) >
             TimeOnly.Parse(supplied.ExposureEndLocalTime, CultureInfo.InvariantCulture)))
            throw new InvalidStoreCommandException("The exposure period must end on or after it starts.");
        // The known-good point must exist, be completed, pass (compared case-insensitively),
        // belong to the same gage, be a different calibration entity, and be performed no later
        // than this one; the same day is allowed.
        if (supplied.KnownGoodCalibrationRevisionId is { } knownGoodId)
        {
            var knownGood = ReadRows<CalibrationRevision>(tx).SingleOrDefault(r => r.RevisionId == knownGoodId);
            var gages = ReadRows<GageRevision>(tx).ToDictionary(r => r.RevisionId);
            if (knownGood == null || knownGood.State != CalibrationState.Completed ||
                !knownGood.Outcome.Equals("Pass", StringComparison.OrdinalIgnoreCase) ||
                gages[knownGood.GageRevisionId].GageUuid != input.GageUuid ||
                knownGood.EntityId == candidate.EntityId || knownGood.PerformedOn > input.PerformedOn)
                throw new InvalidStoreCommandException(
                    "The known-good point must be an earlier passing calibration or verification of this same gage.");
        }
        // The review's EntityId stays stable across revisions, while its ExternalKey follows the
        // candidate calibration revision it is attached to.
        var review = new AffectedWorkReviewRevision
        {
            RevisionId = NewRevisionId("affected-work"),
            EntityId = current?.EntityId ?? candidate.EntityId + ":affected-work",
            ExternalKey = candidate.RevisionId + ":affected-work",
            SupersedesRevisionId = current?.RevisionId,
            CalibrationRevisionId = candidate.RevisionId,
            Cause = supplied.Cause,
            CauseDetails = supplied.CauseDetails,
            IncidentOn = supplied.IncidentOn,
            IncidentLocalTime = supplied.IncidentLocalTime,
            KnownGoodCalibrationRevisionId = supplied.KnownGoodCalibrationRevisionId,
            ExposureStart = supplied.ExposureStart,
            ExposureStartLocalTime = supplied.ExposureStartLocalTime,
            ExposureEnd = supplied.ExposureEnd,
            ExposureEndLocalTime = supplied.ExposureEndLocalTime,
            PeriodRationale = supplied.PeriodRationale,
            AffectedJobs = supplied.AffectedJobs,
            AffectedPartsProducts = supplied.AffectedPartsProducts,
            AffectedInspections = supplied.AffectedInspections,
            Containment = supplied.Containment,
            Reinspection = supplied.Reinspection,
            Conclusions = supplied.Conclusions,
            CustomerNotificationReference = supplied.CustomerNotificationReference,
        };
        InsertValidatedRow(tx, commandId, review);
        // The review is also registered as a target of the action, alongside the rows tagged with
        // commandId.
        InsertActionTarget(tx, commandId, nameof(AffectedWorkReviewRevision), review.EntityId, review.RevisionId);
    }

    /// <summary>
    /// Resolves the effective business rules from the current policy, which may be null, and all
    /// stored business-rule rows.
    /// </summary>
    private BusinessRules ReadBusinessRules(SqliteTransaction tx) =>
        BusinessRules.Resolve(ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault(),
            ReadRows<AccessBusinessRules>(tx));

    /// <summary>
    /// Authority is matched by exact account revision id, so an account revision without its own
    /// authority row is viewed with null authority.
    /// </summary>
    private AccessAccountView AccountView(SqliteTransaction tx, AccessAccountRevision account) =>
        StoreReader.AccountView(account, ReadRows<AccessAccountAuthority>(tx)
            .SingleOrDefault(a => a.AccountRevisionId == account.RevisionId));

    /// <summary>
    /// Returns the acting administrator's view, or null when no revision is given and the rules
    /// still allow administration. Setting ownershipChange additionally requires an Owner under
    /// "owners" administration.
    /// </summary>
    private AccessAccountView? DemandAdministrator(SqliteTransaction tx, string? revision,
        ActorSnapshot actor, bool ownershipChange = false)
    {
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault();
        var rules = ReadBusinessRules(tx);
        var account = ReadCurrentRows<AccessAccountRevision>(tx)
            .SingleOrDefault(a => a.RevisionId == revision && !a.Disabled);
        var view = account == null ? null : AccountView(tx, account);
        // A revision that names no current enabled account always fails, even when the rules would
        // allow anonymous administration. For example, under "owners" with ownershipChange set, an
        // enabled delegated administrator who is not an Owner is refused.
        if ((revision != null && view == null) ||
            !rules.CanAdminister(view, policy?.Mode ?? "open") ||
            (rules.Administration == "owners" && ownershipChange && view?.IsOwner != true))
            throw new InvalidStoreCommandException(rules.Administration == "owners"
                ? (ownershipChange
                    ? "Authenticate an enabled company Owner to change ownership or recovery settings."
                    : "Authenticate an enabled Owner or delegated account administrator.")
                : rules.Administration == "open"
                    ? "Current editor access is required to administer this database."
                    : "Authenticate an enabled Manager to administer this database.");
        // Under "open" administration the actor must still pass the ordinary record-access checks,
        // so a Viewer or a stale account cannot administer.
        if (rules.Administration == "open")
            DemandRecordAccess(tx, actor);
        return view;
    }

    /// <summary>
    /// Cryptographically random, high-entropy recovery key.
    /// </summary>
    public static string NewAccessRecoveryCode() =>
        Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
}
