using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable {
    private AccessAccountView? signedInAccount;
    private string? signedInPolicy;
    private DateTimeOffset signedInUntil;
    private bool sessionInvalidated;
    private readonly LocalAiPack aiPack = new();
    private AiOperation? aiOperation;
    private readonly string backupStateDirectory;
    private string? storePath;
    private readonly AttachmentAccess attachmentAccess;
    private readonly LicenseInstallation licensing;
    private readonly Func<AutomaticBackupConfiguration, AutomaticBackupConfiguration> configureBackup;
    private readonly Action<string, string> disableBackup;
    private ImportCopyComparison? retainedComparison;
    private string? retainedComparisonId;
    private MappingEdit? mappingEdit;
    private ImportPlan? retainedImportPlan;
    private string? retainedImportId;
    private long databaseGeneration;
    private ReminderReview? reminderReview;
    private AttachmentDraftStore? fileDrafts;
    private LicenseCandidate? licenseCandidate;
    private LiveViewerHost? viewerHost;
    private LiveViewerClient? viewerClient;
    private string? viewerShop;
    private PhoneTransfer? phoneTransfer;

    /// <summary>
    /// The session ends when its eight hours run out, when the stored policy revision differs from
    /// the one captured at sign-in, or when the account's exact revision is no longer present and
    /// enabled. Any edit that creates a new account revision therefore signs the account out.
    /// </summary>
    private AccessAccountView? CurrentAccount() {
        if (signedInAccount is null) return null;
        // This read synchronizes, so a change written by another process counts here as well.
        AccessStateView state = StoreReader.ReadAccessState(RequireOpenStorePath(), synchronize: true);
        if (signedInUntil <= DateTimeOffset.UtcNow
            || state.PolicyRevision != signedInPolicy
            || !state.Accounts.Any(a => a.RevisionId == signedInAccount.RevisionId && !a.Disabled)) {
            StopAi();
            StopPhone();
            signedInAccount = null;
            // This flag, unlike a plain logout, makes signInRequired true even in open mode, until
            // the next sign-in or logout clears it.
            sessionInvalidated = true;
        }
        return signedInAccount;
    }

    private ActorSnapshot Recorder() {
        ActorSnapshot actor = Program.CurrentActor();
        AccessAccountView? account = CurrentAccount();
        return account is null ? actor : actor with { DisplayName = account.DisplayName, AccountRevisionId = account.RevisionId };
    }

    /// <summary>
    /// The policy revision captured here is what CurrentAccount compares against, so any later
    /// policy write invalidates this session.
    /// </summary>
    private void SignIn(AccessAccountView account) {
        signedInAccount = account;
        sessionInvalidated = false;
        signedInPolicy = StoreReader.ReadAccessState(RequireOpenStorePath()).PolicyRevision;
        signedInUntil = DateTimeOffset.UtcNow.AddHours(8);
    }

    internal object AccessState() {
        AccessAccountView? account = CurrentAccount();
        AccessStateView state = StoreReader.ReadAccessState(RequireOpenStorePath());
        bool administrationAllowed = !sessionInvalidated && state.Configured && state.BusinessRules.CanAdminister(account, state.Mode);
        // The synchronized re-read happens only when administration is allowed; everyone else gets
        // the unsynchronized state.
        if (administrationAllowed) state = StoreReader.ReadAccessState(RequireOpenStorePath(), synchronize: true);
        return new {
            mode = state.Mode,
            policyRevision = state.PolicyRevision,
            configured = state.Configured,
            accounts = state.Accounts,
            passwordRules = state.PasswordRules,
            businessRules = state.BusinessRules,
            administrationAllowed,
            ownershipSetupAllowed = administrationAllowed && (state.BusinessRules.Administration != "owners" || account?.IsOwner == true),
            account,
            signInRequired = sessionInvalidated || state.Mode == "accounts" && account is null,
            drafting = !sessionInvalidated && account?.Role != "Viewer" && (state.Mode != "accounts" || account is not null),
            subjectId = account?.EntityId ?? "unsigned",
            sessionUntil = account is null ? (DateTimeOffset?)null : signedInUntil
        };
    }

    /// <summary>
    /// Order matters. viewerAction skips even the license check, the four store-level methods skip
    /// only role checks, and any method not listed below is rejected at the end.
    /// </summary>
    internal void AuthorizeRequest(string method, JsonElement parameters) {
        if (method == "viewerAction") return;
        AuthorizeLicense(method, parameters);
        if (method is "openStore" or "accessAction" or "databaseAction" or "licenseAction") return;
        AccessStateView state = StoreReader.ReadAccessState(RequireOpenStorePath());
        AccessAccountView? account = CurrentAccount();
        // Cancelling with no transfer running is let through before the sign-in check.
        if (method == "phoneAction" && RequiredString(parameters, "action") == "cancel" && phoneTransfer is null) return;
        if (sessionInvalidated || state.Mode == "accounts" && account is null) {
            throw new SidecarRequestException("Access.SignInRequired", "Sign in to this shop database. Your drafts are preserved.");
        }
        // This method is gated only by DemandReminderAdministrator, not by DemandEditor.
        if (method is "reminderAction") {
            DemandReminderAdministrator();
            return;
        }
        if (method is "draftTransferAction") {
            DemandEditor(account);
            return;
        }
        if (method == "aiAction") {
            string aiAction = RequiredString(parameters, "action");
            if (aiAction == "certificate") {
                DemandEditor(account);
                return;
            }
            // Only "certificate" needs editor rights. These actions need only a signed-in session,
            // and any other action name is rejected.
            if (aiAction is not ("state" or "enable" or "status" or "cancel" or "help" or "install" or "notices" or "choosePack" or "openReference")) {
                throw new SidecarRequestException("AI.Invalid", "Choose an AI help or certificate action.");
            }
            return;
        }
        if (method == "shopSettingsAction") {
            string shopAction = RequiredString(parameters, "action");
            if (shopAction is "read" or "previewNumbering" or "readCalendars" or "offerGageNumber" or "previewGageNumbering" or "resolveGageNumber" or "previewStatusRule" or "readStatusRule") {
                return;
            }
            DemandEditor(account);
            // DemandEditor runs first, so a Viewer gets the read-only message rather than the
            // manager one. In open mode any role may change settings.
            if (state.Mode != "open" && account?.Role != "Manager") {
                throw new SidecarRequestException("Access.ManagerRequired", "Sign in as a Manager to change company/report settings.");
            }
            return;
        }
        // For this method, any action other than preview or export falls through to the final
        // UnknownMethod rejection. The same holds for calibrationReportAction below.
        if (method == "calibrationInstructionAction" && RequiredString(parameters, "action") is "preview" or "export") return;
        if (method == "procedureDocumentAction") {
            if (RequiredString(parameters, "action") is "preview" or "export") return;
            DemandEditor(account);
            return;
        }
        if (method == "calibrationReportAction" && RequiredString(parameters, "action") is "prepare" or "preview" or "export" or "release") return;
        if (method == "calibrationCertificateAction") {
            if (RequiredString(parameters, "action") is "review" or "preview" or "export" or "disposition") return;
            // Each action is read twice. The first check lets read-style actions through, and this
            // one limits the rest to the three write actions.
            if (RequiredString(parameters, "action") is not ("issue" or "reviewDisposition" or "applyDisposition")) throw new SidecarRequestException("InvalidRequest", "Choose an issued certificate action.");
            DemandEditor(account);
            return;
        }
        if (method is "getDueBoard" or "getGageRegister" or "resolveGageScan" or "getGageRecord" or "getCalibrationHistory"
            or "getCalibrationRecord" or "previewReadingLimits" or "getProcedureLibrary"
            or "getProcedureHistory" or "getPickListSettings" or "getGageOptions" or "getBackupState") {
            return;
        }
        if (method == "printOverdue" || method == "importReview") return;
        if (method == "approvalAction") {
            string approvalAction = RequiredString(parameters, "action");
            // Only list, get and decide pass without a role check. "decide" authenticates the
            // deciding manager's credentials inside ApprovalAction.
            if (approvalAction is "list" or "get" or "decide") return;
            DemandEditor(account);
            return;
        }
        if (method == "shopTemplateAction") {
            string templateAction = RequiredString(parameters, "action");
            if (templateAction is "list" or "preview") return;
            DemandEditor(account);
            return;
        }
        if (method is "custodyAction" or "usageAction" or "scheduleAction") {
            if (RequiredString(parameters, "action") == "read") return;
            DemandEditor(account);
            return;
        }
        if (method == "fileAction") {
            if (RequiredString(parameters, "action") is "read" or "list" or "preview" or "previewPhoto" or "export" or "open") return;
            DemandEditor(account);
            return;
        }
        if (method == "phoneAction") {
            if (RequiredString(parameters, "action") is "status" or "cancel") return;
            DemandEditor(account);
            return;
        }
        if (method is "getGageIdAssistance" or "getCalibrationStart" or "completeCalibration"
            or "getGageCloneDraft" or "checkGageId" or "saveGage" or "saveProcedure"
            or "saveCalibrationRecord" or "startCalibration" or "previewCalibrationCompletion") {
            DemandEditor(account);
            return;
        }
        if (method is "calibrationDateAction" or "calibrationResultAction"
            or "verificationReleaseAction" or "previewCalibrationCorrection") {
            DemandEditor(account);
            return;
        }
        if (method is "changeSavedTerm" or "retirePickListTerm" or "dataRecoveryAction" or "backupNow" or "configureAutomaticBackup" or "disableAutomaticBackup" or "previewRestore" or "restoreBackup" or "chooseBackupFile" or "chooseRestoreTarget") {
            DemandEditor(account);
            if (state.Mode != "open" && account?.Role != "Manager") {
                throw new SidecarRequestException("Access.ManagerRequired", "Sign in as a Manager to change shop configuration or create a database backup.");
            }
            return;
        }
        // Default deny: a new method must be classified above before it can be called.
        throw new SidecarRequestException("UnknownMethod", "The requested action has no access classification.");
    }

    /// <summary>
    /// A null account, as in open mode, passes. Only the Viewer role is refused.
    /// </summary>
    private static void DemandEditor(AccessAccountView? account) {
        if (account?.Role == "Viewer") throw new SidecarRequestException("Access.ReadOnly", "Viewer access is read-only. No change was saved.");
    }

    internal object AccessAction(JsonElement parameters) {
        string action = RequiredString(parameters, "action");
        // Viewer sharing and AI work stop before any action that can change who is signed in or
        // the access policy.
        if (action is "login" or "setup" or "logout" or "recover" or "setMode" or "saveAccount" or "setBusinessRules" or "changePassword" or "replaceRecoveryCode") {
            StopViewerSharing();
            StopAi();
        }
        if (action == "state") return AccessState();
        if (action == "newRecoveryCode") return new { recoveryCode = StoreWriter.NewAccessRecoveryCode() };
        if (action == "saveRecoveryKit") return new RecoveryKitAccess().Save(RequireOpenStorePath(), RequiredString(parameters, "recoveryCode"), parameters.TryGetProperty("openForPrint", out JsonElement print) && print.GetBoolean());
        // Logout clears sessionInvalidated as well, so open mode does not keep asking for a
        // sign-in afterwards.
        if (action == "logout") { RequirePhoneClosed(); signedInAccount = null; sessionInvalidated = false; return AccessState(); }
        RequirePhoneClosed();
        string storePath = RequireOpenStorePath();
        using StoreWriter writer = StoreWriter.Open(storePath, Program.CurrentActor());
        if (action == "setup") {
            AccessSetupInput input = JsonSerializer.Deserialize<AccessSetupInput>(parameters.GetProperty("setup"), Protocol.JsonOptions)!;
            SignIn(writer.SetupAccess(input, Program.CurrentActor()));
            return AccessState();
        }
        if (action == "login") {
            SignIn(writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), allowDisabled: false));
            return AccessState();
        }
        if (action == "recover") {
            AccessSetupInput setup = JsonSerializer.Deserialize<AccessSetupInput>(parameters.GetProperty("setup"), Protocol.JsonOptions)!;
            SignIn(writer.RecoverAccess(RequiredString(parameters, "recoveryCode"), setup, Program.CurrentActor()));
            return AccessState();
        }
        if (action == "changePassword") {
            AccessAccountView actor = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), allowDisabled: false);
            // This compares EntityId, not RevisionId, because the account's revision may have
            // changed while the person stays the same. The password must be proven again first.
            if (CurrentAccount()?.EntityId != actor.EntityId) throw new SidecarRequestException("Access.Denied", "Use your own signed-in account to change your password.");
            writer.ChangeAccessPassword(actor.RevisionId, RequiredString(parameters, "newPassword"), Recorder());
            // The password change ends the session, and the user signs in again with the new
            // password.
            signedInAccount = null;
            return AccessState();
        }
        AccessAccountView? account = CurrentAccount();
        AccessStateView state = StoreReader.ReadAccessState(storePath);
        AccessAccountView? administrator;
        // Under "open" administration the current session acts as administrator, and it may be
        // null in open mode. Otherwise every administrative action needs fresh credentials.
        if (state.BusinessRules.Administration == "open") {
            if (sessionInvalidated || state.Mode == "accounts" && account is null) throw new SidecarRequestException("Access.SignInRequired", "Sign in again before administering this database.");
            administrator = account;
        } else {
            administrator = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), allowDisabled: false);
        }
        // With no administrator, the entry is recorded under the machine actor's display name and
        // a null account revision.
        ActorSnapshot recorder = Program.CurrentActor() with {
            DisplayName = administrator?.DisplayName ?? Program.CurrentActor().DisplayName,
            AccountRevisionId = administrator?.RevisionId
        };
        if (action == "saveAccount") {
            writer.SaveAccessAccount(JsonSerializer.Deserialize<AccessAccountInput>(parameters.GetProperty("account"), Protocol.JsonOptions)!, administrator?.RevisionId, recorder);
            return AccessState();
        }
        if (action == "setMode") {
            writer.SetAccessMode(
                RequiredString(parameters, "mode"),
                RequiredString(parameters, "expectedPolicy"),
                administrator?.RevisionId,
                recorder,
                parameters.TryGetProperty("passwordRules", out JsonElement rulesElement) ? JsonSerializer.Deserialize<PasswordRules>(rulesElement, Protocol.JsonOptions) : null);
            // A mode change writes a new policy revision, so the session is dropped here.
            // sessionInvalidated is not set, so whether sign-in is required follows the new mode.
            signedInAccount = null;
            return AccessState();
        }
        if (action == "setBusinessRules") {
            writer.SetBusinessRules(
                JsonSerializer.Deserialize<BusinessRules>(parameters.GetProperty("businessRules"), Protocol.JsonOptions)!,
                RequiredString(parameters, "expectedPolicy"),
                administrator?.RevisionId,
                recorder,
                parameters.TryGetProperty("designateSelfOwner", out JsonElement designate) && designate.GetBoolean());
            signedInAccount = null;
            return AccessState();
        }
        if (action == "replaceRecoveryCode") {
            writer.ReplaceAccessRecoveryCode(RequiredString(parameters, "recoveryCode"), RequiredString(parameters, "expectedPolicy"), administrator?.RevisionId, recorder);
            signedInAccount = null;
            return AccessState();
        }
        throw new SidecarRequestException("InvalidRequest", "Unknown access action.");
    }

    private static AccessCredentials Credentials(JsonElement parameters) =>
        new(RequiredString(parameters, "username"), RequiredString(parameters, "password"));

    internal object ApprovalAction(JsonElement parameters) {
        string storePath = RequireOpenStorePath();
        string action = RequiredString(parameters, "action");
        if (action == "list") return StoreReader.ReadApprovalHistory(storePath, RequiredString(parameters, "calibrationRevisionId"));
        // Single throws when the requestId matches no request.
        if (action == "get") return StoreReader.ReadHistory<ManagerApprovalRequest>(storePath).Single(r => r.RevisionId == RequiredString(parameters, "requestId"));
        // list and get only read, so they come before the phone check and the writer is opened.
        RequirePhoneClosed();
        using StoreWriter writer = StoreWriter.Open(storePath, Program.CurrentActor());
        if (action is "previewOpenRelease" or "recordOpenRelease") {
            ApprovalProposalInput proposal = JsonSerializer.Deserialize<ApprovalProposalInput>(parameters.GetProperty("proposal"), Protocol.JsonOptions)!;
            DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
            return action == "previewOpenRelease"
                ? writer.PreviewOpenCalibrationRelease(proposal, Recorder())
                : writer.RecordOpenCalibrationRelease(proposal, RequiredString(parameters, "reviewHash"), Recorder());
        }
        if (action == "prepare") {
            ApprovalProposalInput proposal = JsonSerializer.Deserialize<ApprovalProposalInput>(parameters.GetProperty("proposal"), Protocol.JsonOptions)!;
            DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
            return writer.PrepareManagerApproval(proposal, Recorder());
        }
        if (action == "decide") {
            ManagerApprovalRequest request = StoreReader.ReadHistory<ManagerApprovalRequest>(storePath).Single(r => r.RevisionId == RequiredString(parameters, "requestId"));
            DemandNoApprovalFileDrafts(request.CalibrationRevisionId, request.GageRevisionId);
            // allowDisabled is false here, as in every other AuthenticateAccess call in this file.
            // The deciding manager is identified by these credentials, not by the signed-in
            // session.
            AccessAccountView manager = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), allowDisabled: false);
            return writer.DecideManagerApproval(request.RevisionId, RequiredString(parameters, "decision"), RequiredString(parameters, "reason"), manager.RevisionId, Program.CurrentActor());
        }
        throw new SidecarRequestException("InvalidRequest", "Unknown approval action.");
    }

    /// <summary>
    /// Pending received files for either the calibration or its gage block review. Calibration
    /// drafts are keyed by revision in both slots, and gage drafts are keyed by the gage UUID in
    /// "D" format plus the revision. Single throws when the gage revision is unknown.
    /// </summary>
    private void DemandNoApprovalFileDrafts(string calibrationRevision, string gageRevision) {
        IReadOnlyList<GageRevision> gages = StoreReader.ReadHistory<GageRevision>(RequireOpenStorePath());
        GageRevision gage = gages.Single(g => g.RevisionId == gageRevision);
        if (FileDrafts.List(FileScope, new FileDestination("calibration", calibrationRevision, calibrationRevision)).Count != 0
            || FileDrafts.List(FileScope, new FileDestination("gage", gage.GageUuid.ToString("D"), gageRevision)).Count != 0) {
            throw new SidecarRequestException("InvalidRequest", "Save or discard received files before review. The drafts are preserved.");
        }
    }


    private string AiPreferencePath => Path.Combine(backupStateDirectory, "LocalAI", "enabled.txt");
    /// <summary>
    /// The file must contain exactly "enabled", with no trimming, so a trailing newline reads as
    /// disabled.
    /// </summary>
    private bool AiEnabled => File.Exists(AiPreferencePath) && File.ReadAllText(AiPreferencePath) == "enabled";

    private void StopAi() {
        lock (aiLock) {
            // A running operation is kept and cancelled in place so that its status can still
            // report the cancellation. Anything finished or not running is simply dropped.
            if (aiOperation is { Finished: false, State: "running" } running) {
                running.CancelRequested = true;
                running.Result = null;
                running.Message = "Cancelling the request…";
                running.Cancellation.Cancel();
            } else aiOperation = null;
        }
    }
}
