/*
 * Keeps one session's sign-in state and checks every incoming request method against access mode,
 * role and session validity. CurrentAccount re-reads the store's access state on each use. It ends
 * the session when the time limit has passed, the policy revision has changed, or the account
 * revision is gone or disabled, and ending it also stops AI and phone work. AuthorizeRequest sorts
 * each method name into a class: read-style actions pass, editing actions refuse Viewers,
 * configuration changes need a Manager unless the mode is "open", and unlisted names are refused.
 * AccessAction runs sign-in, setup, recovery and policy changes through a StoreWriter, and
 * ApprovalAction records releases and manager decisions only when no received file drafts are
 * pending.
 */
using System.Text.Json;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    AccessAccountView? signedInAccount;
    string? signedInPolicy;
    DateTimeOffset signedInUntil;
    /// <summary>
    /// Set when CurrentAccount ends a stale session, and cleared by SignIn and by logout. While it
    /// is true, AccessState reports needsLogin and AuthorizeRequest refuses gated methods even in
    /// "open" mode, so a lapsed user is not silently dropped to unsigned access.
    /// </summary>
    bool sessionInvalidated;
    string? storePath;
    readonly AttachmentAccess attachmentAccess;
    readonly LicenseInstallation licensing;
    readonly Func<AutomaticBackupConfiguration, AutomaticBackupConfiguration> configureBackup;
    readonly Action<string, string> disableBackup;
    ImportCopyComparison? retainedComparison;
    string? retainedComparisonId;
    MappingEdit? mappingEdit;
    ImportPlan? retainedImportPlan;
    string? retainedImportId;
    long databaseGeneration;
    ReminderReview? reminderReview;
    AttachmentDraftStore? fileDrafts;
    LicenseCandidate? licenseCandidate;
    LiveViewerHost? viewerHost;
    LiveViewerClient? viewerClient;
    string? viewerShop;
    PhoneTransfer? phoneTransfer;
    SampleOwnership? sampleOwnership;
    bool sampleOwnershipLoaded;
    bool sampleOwnershipUnreadable;
    internal const string SampleTrainingImportMessage = "Importing your own spreadsheets or GAGEtrak files requires a business license. Sample Shop only accepts the built-in training file.";
    internal const string SampleIdentityLockMessage = "Sample Shop name, contact details, and logo cannot be changed without a business license.";
    SpreadsheetReview? spreadsheetReview;

    /// <summary>
    /// Returns the signed-in account only while it is still current, reading access state on every
    /// call. The account must match by RevisionId and must not be disabled, so an account whose
    /// revision was replaced no longer counts as signed in. Callers therefore always see a fresh
    /// verdict, and any caller, including Recorder, can end the session as a side effect.
    /// </summary>
    AccessAccountView? CurrentAccount()
    {
        if (signedInAccount is null) return null;
        var state = StoreReader.ReadAccessState(RequireOpenStorePath(), includeAccounts: true);
        if (signedInUntil <= DateTimeOffset.UtcNow
            || state.PolicyRevision != signedInPolicy
            || !state.Accounts.Any(a => a.RevisionId == signedInAccount.RevisionId && !a.Disabled))
        {
            // Background AI and phone work are stopped as part of ending the session. Setting the
            // invalidated flag makes later requests demand sign-in instead of treating the caller
            // as an unsigned open-mode user.
            StopAi();
            StopPhone();
            signedInAccount = null;
            sessionInvalidated = true;
        }
        return signedInAccount;
    }

    /// <summary>
    /// Builds the actor stamped on written records. With a valid session, the process actor's
    /// display name and account revision are replaced by the signed-in account's; otherwise the
    /// process actor is used unchanged.
    /// </summary>
    ActorSnapshot Recorder()
    {
        var actor = Program.CurrentActor();
        var account = CurrentAccount();
        return account is null ? actor : actor with
        {
            DisplayName = account.DisplayName,
            AccountRevisionId = account.RevisionId
        };
    }

    /// <summary>
    /// Captures the policy revision and an expiry eight hours from now in UTC. For example, a
    /// sign-in at 09:00 UTC sets signedInUntil to 17:00 UTC, and the first CurrentAccount call at
    /// or after that time ends the session.
    /// </summary>
    void SignIn(AccessAccountView account)
    {
        signedInAccount = account;
        sessionInvalidated = false;
        signedInPolicy = StoreReader.ReadAccessState(RequireOpenStorePath()).PolicyRevision;
        signedInUntil = DateTimeOffset.UtcNow.AddHours(8);
    }

    /// <summary>
    /// Builds the status object for the client. Calling CurrentAccount first means an expired
    /// session is already invalidated before the flags below are computed.
    /// </summary>
    internal object AccessState()
    {
        var account = CurrentAccount();
        var state = StoreReader.ReadAccessState(RequireOpenStorePath());
        // Administration needs all of these: not the sample store, a valid session, configured
        // access, and the business rules' CanAdminister verdict for this account and mode.
        var administrator = !IsSampleStore && !sessionInvalidated && state.Configured
            && state.BusinessRules.CanAdminister(account, state.Mode);
        // When the caller is an administrator, state is re-read with includeAccounts: true, so the
        // accounts and rules returned are the ones CurrentAccount checks against.
        if (administrator) state = StoreReader.ReadAccessState(RequireOpenStorePath(), includeAccounts: true);
        return new
        {
            Mode = state.Mode,
            PolicyRevision = state.PolicyRevision,
            Configured = state.Configured,
            Accounts = state.Accounts,
            PasswordRules = state.PasswordRules,
            BusinessRules = state.BusinessRules,
            canAdminister = administrator,
            canManageOwnership = administrator
                && (state.BusinessRules.Administration != "owners" || (account?.IsOwner ?? false)),
            currentUser = account,
            needsLogin = sessionInvalidated || (state.Mode == "accounts" && account is null),
            canEdit = !sessionInvalidated && account?.Role != "Viewer"
                && (state.Mode != "accounts" || account is not null),
            isSample = IsSampleStore,
            draftIdentity = account?.EntityId ?? "unsigned",
            expiresAtUtc = account is null ? (DateTimeOffset?)null : signedInUntil
        };
    }

    /// <summary>
    /// Returns normally to allow the method, or throws SidecarRequestException to refuse it. Checks
    /// run in a fixed order: the sample access check for accessAction, then the license check, then
    /// the sign-in gate, then the per-method class. Any method name not listed falls through to
    /// UnknownMethod, so a new method is refused until it is given a class here.
    /// </summary>
    internal void AuthorizeRequest(string method, JsonElement parameters)
    {
        if (method == "viewerAction")
        {
            return;
        }
        if (method == "accessAction")
            DemandSampleAccessChange(RequiredString(parameters, "action"));
        AuthorizeLicense(method, parameters);
        // These return before the store path is required and before the sign-in gate, so they are
        // reachable while signed out. AccessAction checks credentials itself.
        if (method is "openStore" or "accessAction" or "databaseAction" or "licenseAction") return;
        var state = StoreReader.ReadAccessState(RequireOpenStorePath());
        var account = CurrentAccount();
        // A phone cancel with no transfer held passes before the sign-in gate. When a transfer is
        // held, the request falls through and needs a valid session like status does.
        if (method == "phoneAction" && RequiredString(parameters, "action") == "cancel"
            && phoneTransfer is null) return;
        // This is the sign-in gate. An invalidated session blocks every mode, and in "accounts"
        // mode an unsigned caller is blocked as well.
        if (sessionInvalidated || (state.Mode == "accounts" && account is null))
            throw new SidecarRequestException("Access.SignInRequired",
                "Sign in to this shop database. Your drafts are preserved.");
        if (method == "reminderAction")
        {
            // Reminder actions skip the Viewer and Manager checks below and rely only on
            // DemandReminderAdministrator.
            DemandReminderAdministrator();
            return;
        }
        if (method == "spreadsheetAction")
        {
            DemandEditor(account);
            // Viewers are refused first by DemandEditor. Outside "open" mode the role must then be
            // "Manager", and a missing account fails too because its null role is not "Manager".
            if (state.Mode != "open" && account?.Role != "Manager")
                throw new SidecarRequestException("Access.ManagerRequired",
                    "Sign in as a Manager to import spreadsheets.");
            return;
        }
        if (method == "draftTransferAction")
        {
            DemandEditor(account);
            return;
        }
        if (method == "aiAction")
        {
            var aiAction = RequiredString(parameters, "action");
            // Certificate drafting needs an editor. The listed help actions pass for any caller
            // past the sign-in gate, and any other AI action is rejected.
            if (aiAction == "certificate")
            {
                DemandEditor(account);
                return;
            }
            if (aiAction is not ("state" or "enable" or "status" or "cancel" or "help"
                or "install" or "notices" or "choosePack" or "openReference"))
                throw new SidecarRequestException("AI.Invalid",
                    "Choose an AI help or certificate action.");
            return;
        }
        if (method == "shopSettingsAction")
        {
            var settingsAction = RequiredString(parameters, "action");
            // Reading and previewing settings pass for any caller past the sign-in gate, including
            // Viewers. Every other settings action needs a Manager outside "open" mode.
            if (settingsAction is "read" or "previewNumbering" or "readCalendars" or "offerGageNumber"
                or "previewGageNumbering" or "resolveGageNumber" or "previewStatusRule" or "readStatusRule")
                return;
            DemandEditor(account);
            if (state.Mode != "open" && account?.Role != "Manager")
                throw new SidecarRequestException("Access.ManagerRequired",
                    "Sign in as a Manager to change company/report settings.");
            return;
        }
        // Any other calibrationInstructionAction action matches nothing below and ends in
        // UnknownMethod.
        if (method == "calibrationInstructionAction" && RequiredString(parameters, "action") is "preview" or "export")
            return;
        if (method == "procedureDocumentAction")
        {
            var docAction = RequiredString(parameters, "action");
            if (docAction is "preview" or "export") return;
            DemandEditor(account);
            return;
        }
        // Only these report actions have a class here, so any other calibrationReportAction action
        // also ends in UnknownMethod.
        if (method == "calibrationReportAction"
            && RequiredString(parameters, "action") is "prepare" or "preview" or "export"
            or "exportCsv" or "email" or "release")
            return;
        if (method == "calibrationCertificateAction")
        {
            var action = RequiredString(parameters, "action");
            if (action is "review" or "preview" or "export" or "disposition")
                return;
            // Issue and the two disposition-changing actions need an editor. Certificate actions
            // outside both lists are rejected as invalid.
            if (action is not ("issue" or "reviewDisposition" or "applyDisposition"))
                throw new SidecarRequestException("InvalidRequest",
                    "Choose an issued certificate action.");
            DemandEditor(account);
            return;
        }
        // These read methods pass for every caller past the sign-in gate, Viewers included.
        if (method is "getDueBoard" or "getGageRegister" or "resolveGageScan"
            or "getGageRecord"
            or "getCalibrationHistory" or "getCalibrationRecord" or "previewReadingLimits"
            or "getProcedureLibrary" or "getProcedureHistory" or "getPickListSettings" or "getGageOptions"
            or "getBackupState" or "printOverdue" or "importReview")
            return;
        if (method == "approvalAction")
        {
            // "decide" passes without a role check here because ApprovalAction authenticates the
            // deciding manager's credentials itself.
            if (RequiredString(parameters, "action") is "list" or "get" or "decide") return;
            DemandEditor(account);
            return;
        }
        if (method == "shopTemplateAction")
        {
            if (RequiredString(parameters, "action") is "list" or "preview") return;
            DemandEditor(account);
            return;
        }
        if (method is "custodyAction" or "usageAction" or "scheduleAction")
        {
            if (RequiredString(parameters, "action") == "read") return;
            DemandEditor(account);
            return;
        }
        if (method == "fileAction")
        {
            if (RequiredString(parameters, "action")
                is "read" or "list" or "preview" or "previewPhoto" or "export" or "open") return;
            DemandEditor(account);
            return;
        }
        if (method == "phoneAction")
        {
            if (RequiredString(parameters, "action") is "status" or "cancel") return;
            DemandEditor(account);
            return;
        }
        if (method is "getGageIdAssistance"
            or "getCalibrationStart" or "completeCalibration"
            or "getGageCloneDraft" or "checkGageId" or "saveGage" or "saveProcedure"
            or "saveCalibrationRecord" or "startCalibration" or "previewCalibrationCompletion"
            or "calibrationDateAction" or "calibrationResultAction" or "verificationReleaseAction"
            or "previewCalibrationCorrection")
        {
            DemandEditor(account);
            return;
        }
        // Configuration, data recovery and backup methods need an editor and, outside "open" mode,
        // a Manager.
        if (method is "changeSavedTerm" or "retirePickListTerm" or "dataRecoveryAction"
            or "backupNow" or "configureAutomaticBackup" or "disableAutomaticBackup"
            or "previewRestore" or "restoreBackup" or "chooseBackupFile"
            or "chooseRestoreTarget")
        {
            DemandEditor(account);
            if (state.Mode != "open" && account?.Role != "Manager")
                throw new SidecarRequestException("Access.ManagerRequired",
                    "Sign in as a Manager to change shop configuration or create a database backup.");
            return;
        }
        throw new SidecarRequestException("UnknownMethod", "The requested action has no access classification.");
    }

    /// <summary>
    /// Only the role "Viewer" is refused. A null account passes, so callers must have applied the
    /// sign-in gate first wherever the mode requires an account.
    /// </summary>
    static void DemandEditor(AccessAccountView? account)
    {
        if (account?.Role == "Viewer")
            throw new SidecarRequestException("Access.ReadOnly", "Viewer access is read-only. No change was saved.");
    }

    internal object AccessAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        DemandSampleAccessChange(action);
        // Each of these actions can change who is signed in or what the policy allows, so viewer
        // sharing and AI work are stopped before any of them runs.
        if (action is "login" or "setup" or "logout" or "recover" or "setMode" or "saveAccount"
            or "setBusinessRules" or "changePassword" or "replaceRecoveryCode")
        {
            StopViewerSharing();
            StopAi();
        }
        // These three actions need neither a closed phone transfer nor a writer. newRecoveryCode
        // only generates a code and stores nothing here.
        if (action == "state") return AccessState();
        if (action == "newRecoveryCode")
            return new { recoveryCode = StoreWriter.NewAccessRecoveryCode() };
        if (action == "saveRecoveryKit")
            return new RecoveryKitAccess().Save(
                RequireOpenStorePath(),
                RequiredString(parameters, "recoveryCode"),
                (parameters.TryGetProperty("openForPrint", out var open) && open.GetBoolean()),
                ReportSampleWatermark());
        // Logout clears the invalidated flag as well as the account. In "open" mode the caller
        // therefore returns to unsigned access instead of being told to sign in again.
        if (action == "logout")
        {
            RequirePhoneClosed();
            signedInAccount = null;
            sessionInvalidated = false;
            return AccessState();
        }
        // Every remaining action requires a closed phone transfer before the writer opens. The
        // finally block disposes the writer on both return and throw.
        RequirePhoneClosed();
        var databasePath = RequireOpenStorePath();
        var writer = StoreWriter.Open(databasePath, Program.CurrentActor());
        try
        {
            if (action == "setup")
            {
                var setup = JsonSerializer.Deserialize<AccessSetupInput>(
                    parameters.GetProperty("setup"), Protocol.JsonOptions)!;
                SignIn(writer.SetupAccess(setup, Program.CurrentActor()));
                return AccessState();
            }
            if (action == "login")
            {
                SignIn(writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor()));
                return AccessState();
            }
            if (action == "recover")
            {
                var setup = JsonSerializer.Deserialize<AccessSetupInput>(
                    parameters.GetProperty("setup"), Protocol.JsonOptions)!;
                SignIn(writer.RecoverAccess(RequiredString(parameters, "recoveryCode"),
                    setup, Program.CurrentActor()));
                return AccessState();
            }
            // The current password is proven by authenticating the supplied credentials, which
            // must then belong to the signed-in account by EntityId. Afterwards the account is
            // cleared, so the next request runs unsigned or demands sign-in, depending on the
            // mode.
            if (action == "changePassword")
            {
                var changing = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor());
                if (CurrentAccount()?.EntityId != changing.EntityId)
                    throw new SidecarRequestException("Access.Denied",
                        "Use your own signed-in account to change your password.");
                writer.ChangeAccessPassword(changing.RevisionId,
                    RequiredString(parameters, "newPassword"), Recorder());
                signedInAccount = null;
                return AccessState();
            }
            var account = CurrentAccount();
            var state = StoreReader.ReadAccessState(databasePath);
            // With Administration "open", the current session's account acts as administrator with
            // no password prompt, and a lapsed session is refused. Otherwise fresh credentials
            // must authenticate on every administrative call. For example, "open" mode with nobody
            // signed in gives a null administrator, and the process actor records the change.
            var administrator = state.BusinessRules.Administration == "open"
                ? (sessionInvalidated || (state.Mode == "accounts" && account is null)
                    ? throw new SidecarRequestException("Access.SignInRequired",
                        "Sign in again before administering this database.")
                    : account)
                : writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor());
            var actor = administrator is null ? Program.CurrentActor() : Program.CurrentActor()
                with { DisplayName = administrator.DisplayName, AccountRevisionId = administrator.RevisionId };
            if (action == "saveAccount")
            {
                writer.SaveAccessAccount(JsonSerializer.Deserialize<AccessAccountInput>(
                    parameters.GetProperty("account"), Protocol.JsonOptions)!, administrator?.RevisionId, actor);
                return AccessState();
            }
            if (action == "setMode")
            {
                PasswordRules? rules = null;
                if (parameters.TryGetProperty("passwordRules", out var passwordRules))
                    rules = JsonSerializer.Deserialize<PasswordRules>(passwordRules, Protocol.JsonOptions);
                writer.SetAccessMode(RequiredString(parameters, "mode"),
                    RequiredString(parameters, "expectedPolicy"), administrator?.RevisionId, actor, rules);
                // The account is cleared after the mode changes, so the caller must sign in again
                // under the new policy.
                signedInAccount = null;
                return AccessState();
            }
            if (action == "setBusinessRules")
            {
                var rules = JsonSerializer.Deserialize<BusinessRules>(
                    parameters.GetProperty("businessRules"), Protocol.JsonOptions)!;
                writer.SetBusinessRules(rules, RequiredString(parameters, "expectedPolicy"),
                    administrator?.RevisionId, actor,
                    parameters.TryGetProperty("designateSelfOwner", out var designate) && designate.GetBoolean());
                signedInAccount = null;
                return AccessState();
            }
            if (action == "replaceRecoveryCode")
            {
                writer.ReplaceAccessRecoveryCode(RequiredString(parameters, "recoveryCode"),
                    RequiredString(parameters, "expectedPolicy"), administrator?.RevisionId, actor);
                signedInAccount = null;
                return AccessState();
            }
            throw new SidecarRequestException("InvalidRequest", "Unknown access action.");
        }
        finally
        {
            writer?.Dispose();
        }
    }

    /// <summary>
    /// Both username and password are required, and RequiredString throws if either is missing.
    /// </summary>
    static AccessCredentials Credentials(JsonElement parameters)
        => new(RequiredString(parameters, "username"), RequiredString(parameters, "password"));

    /// <summary>
    /// "list" and "get" read history without a writer or a phone check. "get" uses Single, so a
    /// requestId matching zero or several requests throws. The other actions require a closed phone
    /// transfer and hold a writer that is disposed when the method returns.
    /// </summary>
    internal object ApprovalAction(JsonElement parameters)
    {
        var databasePath = RequireOpenStorePath();
        var action = RequiredString(parameters, "action");
        if (action == "list")
            return StoreReader.ReadApprovalHistory(databasePath, RequiredString(parameters, "calibrationRevisionId"));
        if (action == "get")
            return StoreReader.ReadHistory<ManagerApprovalRequest>(databasePath)
                .Single(r => r.RevisionId == RequiredString(parameters, "requestId"));
        RequirePhoneClosed();
        using var writer = StoreWriter.Open(databasePath, Program.CurrentActor());
        if (action is "previewOpenRelease" or "recordOpenRelease")
        {
            var input = JsonSerializer.Deserialize<ApprovalProposalInput>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)!;
            DemandNoApprovalFileDrafts(input.CalibrationRevisionId, input.GageRevisionId);
            // Preview and record share the same proposal input. Recording also needs the
            // reviewHash from the preview.
            return action == "previewOpenRelease" ? writer.PreviewOpenCalibrationRelease(input, Recorder())
                : writer.RecordOpenCalibrationRelease(input, RequiredString(parameters, "reviewHash"),
                    Recorder());
        }
        if (action == "prepare")
        {
            var input = JsonSerializer.Deserialize<ApprovalProposalInput>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)!;
            DemandNoApprovalFileDrafts(input.CalibrationRevisionId, input.GageRevisionId);
            return writer.PrepareManagerApproval(input, Recorder());
        }
        if (action == "decide")
        {
            // The stored request, not client input, supplies the calibration and gage revisions
            // used for the draft check.
            var request = StoreReader.ReadHistory<ManagerApprovalRequest>(databasePath)
                .Single(r => r.RevisionId == RequiredString(parameters, "requestId"));
            DemandNoApprovalFileDrafts(request.CalibrationRevisionId, request.GageRevisionId);
            // The deciding manager authenticates on each decision, independent of the session. The
            // decision is attributed to the process actor, with the manager's revision passed
            // separately.
            var manager = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), true);
            return writer.DecideManagerApproval(request.RevisionId,
                RequiredString(parameters, "decision"), RequiredString(parameters, "reason"),
                manager.RevisionId, Program.CurrentActor());
        }
        throw new SidecarRequestException("InvalidRequest", "Unknown approval action.");
    }

    /// <summary>
    /// Refuses review while received files are staged for either the calibration or its gage. The
    /// calibration destination uses the calibration revision for both ids, and the gage destination
    /// uses the gage UUID in "D" format plus the gage revision. For example, 0 calibration drafts
    /// and 2 gage drafts give 2, which throws. Single also throws if the gage revision is not
    /// found.
    /// </summary>
    void DemandNoApprovalFileDrafts(string calibrationRevision, string gageRevision)
    {
        var gageUuid = StoreReader.ReadHistory<AllaVia.Store.GageRevision>(RequireOpenStorePath())
            .Single(gage => gage.RevisionId == gageRevision).GageUuid.ToString("D");
        var staged = FileDrafts.List(FileScope, new FileDestination(
                "calibration", calibrationRevision, calibrationRevision)).Count
            + FileDrafts.List(FileScope, new FileDestination("gage", gageUuid, gageRevision)).Count;
        if (staged != 0)
            throw new SidecarRequestException("InvalidRequest",
                "Save or discard received files before review. The drafts are preserved.");
    }

    readonly LocalAiPack aiPack;
    AiOperation? aiOperation;
    readonly string backupStateDirectory;
    /// <summary>
    /// The AI preference lives under the backup state directory, in LocalAI/enabled.txt.
    /// </summary>
    string AiPreferencePath => Path.Combine(backupStateDirectory, "LocalAI", "enabled.txt");
    /// <summary>
    /// AI counts as enabled only when the file content equals "enabled" exactly, so added
    /// whitespace or a trailing newline reads as disabled.
    /// </summary>
    bool AiEnabled => File.Exists(AiPreferencePath) &&
        File.ReadAllText(AiPreferencePath) == "enabled";

    /// <summary>
    /// Runs under aiLock. An unfinished operation in state "running" is flagged for cancellation,
    /// its result is cleared and its token is cancelled, and the object is kept so its progress can
    /// still be reported. Any other operation, finished or not running, is dropped.
    /// </summary>
    void StopAi()
    {
        lock (aiLock)
        {
            if (aiOperation is { Finished: false } operation && operation.State == "running")
            {
                operation.CancelRequested = true;
                operation.Result = null;
                operation.Message = "Cancelling the request…";
                operation.Cancellation.Cancel();
            }
            else aiOperation = null;
        }
    }
}
