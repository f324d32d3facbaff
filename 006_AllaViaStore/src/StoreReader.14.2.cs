using System.Text.Json;
using System.Text.Json.Serialization;
using System.Data.Common;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    internal static VerificationReleaseContext ReadVerificationReleaseContext(
        SqliteConnection connection, SqliteTransaction tx, VerificationReleaseProposal input)
    {
        if (input.RequestId == Guid.Empty || input.EffectiveOn == default ||
            string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5000 ||
            string.IsNullOrWhiteSpace(input.EvidenceSummary) || input.EvidenceSummary.Length > 25000 ||
            string.IsNullOrWhiteSpace(input.TargetStatus) || input.TargetStatus.Length > 160)
            throw new InvalidStoreCommandException("Record the release date, status, reason and the evidence showing this gage can be used again.");
        // Matching ignores case and surrounding spaces, so " retired " is also refused. Restricted
        // use can only come from the approval branch below, never from the request.
        if (new[] { "Failed verification check", "Out of Tolerance", "Out for Calibration", "Retired", "Restricted use" }
            .Any(s => s.Equals(input.TargetStatus.Trim(), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidStoreCommandException("Choose an in-service status, not a failure, calibration or retired status.");
        // Confirmation must assess the exact failed check and current gage the
        // person reviewed, not a predecessor or another gage sharing metadata.
        var calibrations = Current(ReadRows<CalibrationRevision>(connection, false));
        var failed = calibrations.SingleOrDefault(c => c.RevisionId == input.CalibrationRevisionId);
        if (failed is null || failed.State != CalibrationState.Completed || failed.Outcome != "Fail" || failed.WorkType != "Verification Check")
            throw new InvalidStoreCommandException("Select the current saved failed Verification Check. The original result will remain Fail.");
        var gageRows = ReadRows<GageRevision>(connection, false);
        // Resolves the failed check's gage revision to its gage UUID and then to that gage's
        // current revision. Single throws if either lookup finds no row.
        var gageUuid = gageRows.Single(g => g.RevisionId == failed.GageRevisionId).GageUuid;
        var gage = Current(gageRows).Single(g => g.GageUuid == gageUuid);
        // The review names a gage revision. Any newer revision makes it stale.
        if (gage.RevisionId != input.GageRevisionId)
            throw new InvalidStoreCommandException("The gage changed. Reopen the failed check and review again.");
        DemandCalibrationStartAllowed(connection, gage); // Assigned/restricted/locked-out work cannot issue a release.
        var pending = PendingVerificationFailures(connection, gageUuid);
        if (!pending.Any(c => c.EntityId == failed.EntityId))
            throw new InvalidStoreCommandException("This failed check already has a recorded release. Its evidence remains in history.");
        var gageIds = gageRows.Where(g => g.GageUuid == gageUuid).Select(g => g.RevisionId).ToHashSet(StringComparer.Ordinal);
        // Every historical entity for this gage, not just the current repair:
        // a stopped start or pending check may be older but still incomplete.
        var allHistory = calibrations.Where(c => gageIds.Contains(c.GageRevisionId)).OrderBy(c => c.RevisionId, StringComparer.Ordinal).ToArray();
        // Any draft on any revision of this gage blocks release, including older ones.
        if (allHistory.Any(c => c.State == CalibrationState.Draft))
            throw new InvalidStoreCommandException("Complete the in-progress work before reviewing return to service.");
        // The release date must fall on or after both the failed check and every completed check
        // of this gage. It may equal them.
        if (input.EffectiveOn < failed.PerformedOn ||
            allHistory.Any(c => c.State == CalibrationState.Completed && c.PerformedOn > input.EffectiveOn))
            throw new InvalidStoreCommandException("Return to service cannot predate the failed check or later completed work.");
        var failedRecord = ReadCalibrationRecord(connection, tx, failed.RevisionId);
        var exposure = failedRecord.Record.AffectedWorkReview;
        // Both exposure dates or neither; a single date is refused.
        if (exposure is null || string.IsNullOrWhiteSpace(exposure.Cause) || string.IsNullOrWhiteSpace(exposure.PeriodRationale) ||
            string.IsNullOrWhiteSpace(exposure.Conclusions) || (exposure.ExposureStart is null) != (exposure.ExposureEnd is null))
            throw new InvalidStoreCommandException("Save the assessed cause, exposure rationale and conclusion first. Record both exposure dates where applicable; explain when no work was exposed.");
        CalibrationRevision? passing = null;
        if (input.PassingRecordRevisionId is not null)
        {
            // Must be a current completed Pass on this same gage. It may fall on the failed
            // check's date.
            passing = allHistory.SingleOrDefault(c => c.RevisionId == input.PassingRecordRevisionId &&
                c.State == CalibrationState.Completed && c.Outcome == "Pass" && c.PerformedOn >= failed.PerformedOn);
            if (passing is null)
                throw new InvalidStoreCommandException("The supporting recheck or calibration must be a current passing record of this same gage on or after the failed check.");
        }
        var access = ReadRows<AccessPolicyRevision>(connection, true).SingleOrDefault();
        // No policy row means no password. A row with an unrecognised mode refuses the release.
        if (access is not null && access.Mode is not ("open" or "approvals" or "accounts"))
            throw new InvalidStoreCommandException("Unknown access policy; release is locked.");
        var status = ReadRows<StatusEvent>(connection, true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
        var statusName = status is null ? null : ReadRows<StatusDefinitionRevision>(connection, false).Single(s => s.RevisionId == status.StatusDefinitionRevisionId).Name;
        // A missing status event gives a null name and is refused like any other non-failure
        // status.
        if (statusName is not ("Failed verification check" or "Out of Tolerance"))
            throw new InvalidStoreCommandException("This gage is not in its recorded failure hold. No availability has changed.");
        // The failed check is itself in pending, as confirmed above. So three pending failures
        // leave two, and the gage stays held.
        var remaining = pending.Count - 1;
        // Status after release, in priority order. Out of Tolerance is never lifted here. Other
        // unreleased failures keep the gage in Failed verification check. A restricted-use
        // approval gives Restricted use only with current restricted evidence, otherwise Out of
        // Tolerance. Only then does the requested status apply.
        var outcome = statusName == "Out of Tolerance" ? statusName :
            remaining > 0 ? "Failed verification check" :
            gage.RestrictedUseApprovalRevisionId is not null ? (HasCurrentRestrictedEvidence(connection, gage) ? "Restricted use" : "Out of Tolerance") :
            input.TargetStatus.Trim();
        // A password is required for the approvals and accounts modes. No policy or open needs
        // none.
        var password = access is not null && access.Mode != "open";
        // Snapshot of everything the reviewer sees: the record, points, limits, evidence files,
        // history, pending failures and the decided outcome. It is returned together with the
        // value AccessPasswords.Subject derives from it.
        var subject = JsonSerializer.Serialize(new
        {
            proposal = input,
            failedCheck = failedRecord.Record, failedPoints = failedRecord.Points, failedInstructions = failedRecord.Instructions,
            failedLimitEvaluations = failedRecord.LimitEvaluations,
            gage.HumanGageId, gage.Description,
            failedEvidenceFiles = ReadRecordFiles(connection, "calibration", failed.RevisionId, false, false),
            gageEvidenceFiles = ReadRecordFiles(connection, "gage", gageUuid.ToString("D"), false, false),
            passing, passingRecord = passing is null ? null : ReadCalibrationRecord(connection, tx, passing.RevisionId),
            passingEvidenceFiles = passing is null ? null : ReadRecordFiles(connection, "calibration", passing.RevisionId, false, false),
            calibrationHistory = allHistory.Select(c => c.RevisionId).ToArray(),
            blockingPending = pending.Select(c => c.RevisionId).ToArray(),
            statusAfter = outcome, remainingPendingFailures = remaining, accessPolicyRevisionId = access?.RevisionId,
            passwordRequired = password
        }, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return new(new VerificationReleaseReview(input, gage.HumanGageId, outcome, remaining, password, AccessPasswords.Subject(subject), subject), failed, gage);
    }

    /// <summary>
    /// Numbers are written as JSON strings.
    /// </summary>
    private static readonly JsonSerializerOptions CorrectionJson = new(JsonSerializerDefaults.Web)
    { NumberHandling = JsonNumberHandling.WriteAsString };
    internal sealed record DateCorrectionContext(CalibrationDateReview Review, CalibrationRevision Calibration,
        GageRevision Gage, ScheduleRevision Schedule, StatusEvent Status, DateOnly? RestrictedHoldOn = null);
    internal sealed record ResultCorrectionContext(CalibrationResultReview Review, CalibrationRevision Calibration,
        GageRevision Gage, StatusEvent Status);

    internal static GageTermSelection? PickListSelection(string label, string? id)
        => string.IsNullOrWhiteSpace(label) ? null : new GageTermSelection
    { DisplayName = label, RevisionId = id, TargetType = "pick_list_item" };
    /// <summary>
    /// A null id or an unknown type yields null.
    /// </summary>
    private static RegisterRow? RegisterParty(string? id, string type, ref br registers) => id is null ? null : type switch
    {
        "person" => registers.people.GetValueOrDefault(id), "organization" => registers.organizations.GetValueOrDefault(id),
        "place" => registers.places.GetValueOrDefault(id), _ => null };
    internal static string? ValueOrNull(string? id, Dictionary<string, string> values)
        => id is null ? null : values.GetValueOrDefault(id);
    private sealed class GageActivityBuilder(GageActivityEntry value)
    {
        internal GageActivityEntry Value { get; } = value;
        internal HashSet<GageActivityFact> Facts { get; } = [];
        /// <summary>
        /// Revision ids are compared ordinally, so differing case means distinct ids.
        /// </summary>
        internal HashSet<string> Gages { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> Calibrations { get; } = new(StringComparer.Ordinal);
    }
    internal sealed record ImportedCompletionContext(
        bool NeedsChoice,
        string? StatusRevisionId,
        string Availability,
        IReadOnlyList<CalibrationAvailabilityOption> Options,
        ImportedCompletionEvidence? Evidence);
    internal sealed partial record VerificationReleaseContext(VerificationReleaseReview Review,
        CalibrationRevision Calibration, GageRevision Gage);
}
