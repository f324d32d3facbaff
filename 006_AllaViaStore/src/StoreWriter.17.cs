/*
 * Records gage usage changes and releases verification checks as appended, audited rows, each
 * inside one SQLite transaction that is committed at the end. Both public commands work in the
 * same order: validate the input, demand access, then look for an earlier row with the same
 * request-derived id. A matching earlier row is returned unchanged, and a conflicting one is
 * rejected. Only after that does the command compare the open form against the current state,
 * build a superseding row, insert an action plus its target, and commit. The private helpers stamp
 * recorder identity and the shop-local date, and completion usage reuses them so that a
 * calibration can adopt a baseline.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// All SQL writes. Domain operations write one action and its target rows in one commit.
/// </summary>
public sealed partial class StoreWriter : IDisposable
{
    private static readonly JsonSerializerOptions ApprovalJson = new(JsonSerializerDefaults.Web)
    {
        NumberHandling = JsonNumberHandling.WriteAsString
    };

    /// <summary>
    /// Appends one usage revision for a gage and returns it, or returns the earlier revision when
    /// the same request is replayed.
    /// </summary>
    public UsageRevision RecordUsage(UsageInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // Requests with empty ids are rejected here, as is any kind outside the five known
        // operations.
        if (input.RequestId == Guid.Empty || input.GageUuid == Guid.Empty ||
            input.Kind is not ("configure" or "reading" or "correction" or "replacement" or "baseline"))
            throw new InvalidStoreCommandException("Choose a usage operation for a saved gage.");
        // A reason is optional only for a plain reading, and its length is checked before it is
        // trimmed.
        if (input.Reason?.Length > 5000 || (input.Kind != "reading" && string.IsNullOrWhiteSpace(input.Reason)))
            throw new InvalidStoreCommandException(
                "Explain the usage setup or adjustment (up to 5,000 characters). Earlier readings stay in history.");
        if ((input.OldMeterFinal is not null && input.Kind != "replacement") ||
            (input.CalibrationRevisionId is not null && input.Kind != "baseline"))
            throw new InvalidStoreCommandException(
                "An old meter final belongs only to replacement; a calibration reference belongs only to explicit baseline adoption.");

        using var tx = connection.BeginTransaction();
        // The third argument is true for every kind except a plain reading.
        DemandRecordAccess(tx, actor, input.Kind != "reading");
        // The id is derived from the request id, so a retried request finds its own earlier row.
        var commandId = "usage:" + input.RequestId.ToString("D");
        var requestHash = AccessPasswords.Subject(JsonSerializer.Serialize(input));
        // The replay lookup comes before the stale-form check. A retry therefore returns the saved
        // row, whereas the later check would reject it because the current revision is now that
        // row.
        var prior = ReadRows<UsageRevision>(tx, false).SingleOrDefault(r => r.RevisionId == commandId);
        if (prior is not null)
        {
            // A replay counts only if the request hash and all three recorder identity fields
            // match.
            if (prior.RequestHash != requestHash ||
                prior.RecorderAccountRevisionId != actor.AccountRevisionId ||
                prior.RecorderWindowsSid != actor.WindowsSid ||
                prior.RecorderMachineName != actor.MachineName)
                throw new InvalidStoreCommandException(
                    "This usage request was already recorded with different details or recorder. It cannot be overwritten.");
            return prior;
        }

        var context = StoreReader.ReadUsageContext(connection, input.GageUuid);
        var row = context.Current;
        // On a first configure, both the current row and the expected id are null, so they compare
        // equal.
        if (row?.RevisionId != input.ExpectedRevisionId)
            throw new InvalidStoreCommandException(
                "Usage changed while this form was open. Refresh and review the saved readings; nothing was recorded.");
        var gage = ReadCurrentRows<GageRevision>(tx).Single(g => g.GageUuid == input.GageUuid);
        if (row is null && input.Kind != "configure")
            throw new InvalidStoreCommandException("Configure an optional usage limit first.");
        // For a first configure, a placeholder row is created. Its Limit, Enforcement, Kind and
        // recorder fields are overwritten by the configure branch and by StampUsage.
        var next = row ?? new UsageRevision {
            RevisionId = "", EntityId = "usage:" + gage.GageUuid, ExternalKey = commandId,
            GageEntityId = gage.EntityId, GageUuid = gage.GageUuid, GageRevisionId = gage.RevisionId,
            Kind = "", Unit = "uses", Limit = "1", CountingRule = "", Enforcement = "warn",
            RecordedBy = "", RecorderWindowsSid = "", RecorderMachineName = "", RequestHash = ""
        };
        if (input.Kind == "configure")
        {
            if (input.Unit is not ("uses" or "cycles" or "hours" or "days-used") ||
                input.Enforcement is not ("warn" or "block") ||
                input.Enabled is null || string.IsNullOrWhiteSpace(input.CountingRule) ||
                input.CountingRule.Length > 500 ||
                input.CountingRule.Any(char.IsControl) || UsageNumbers.Parse(input.Limit, input.Unit) <= 0)
                throw new InvalidStoreCommandException(
                    "Choose a positive usage limit, unit, counting rule and warning or checkout-block policy.");
            // A change of unit or counting rule clears every reading and baseline field, because
            // old numbers counted another way cannot continue the series. After the clearing, the
            // new settings are applied.
            if (next.Unit != input.Unit || next.CountingRule != input.CountingRule.Trim())
                next = next with {
                    MeterReading = null, BaselineReading = null, CarriedUsage = null,
                    BaselineCalibrationRevisionId = null, BaselineRecordedAtUtc = null,
                    BaselineRecordedOn = null, BaselineSource = null
                };
            next = next with {
                Enabled = input.Enabled.Value, Unit = input.Unit,
                Limit = UsageNumbers.Text(UsageNumbers.Parse(input.Limit, input.Unit)),
                CountingRule = input.CountingRule.Trim(), Enforcement = input.Enforcement
            };
        }
        else
        {
            // The reading is parsed in the row's current unit, and prev is the last saved meter
            // value, or null if there is none.
            var reading = UsageNumbers.Parse(input.Reading, next.Unit);
            var prev = next.MeterReading is null ? (decimal?)null : UsageNumbers.Parse(next.MeterReading, next.Unit);
            // Only plain readings must be non-decreasing. For example, prev 500 and a reading of
            // 480 is rejected here, but it is allowed as a correction, replacement or baseline.
            if (input.Kind == "reading" && prev is { } p && reading < p)
                throw new InvalidStoreCommandException(
                    "The meter reading decreased. Use Adjust meter with a reason for a correction or replacement.");
            // A correction may lower the meter but never below the baseline. With a baseline of
            // 100, a corrected reading of 90 is rejected.
            if (input.Kind == "correction" &&
                next.BaselineReading is { } b && reading < UsageNumbers.Parse(b, next.Unit))
                throw new InvalidStoreCommandException(
                    "A correction cannot put the meter below its recorded baseline. Use replacement for a changed meter, or explicitly review the baseline.");
            if (input.Kind == "replacement")
            {
                decimal? carried = null;
                if (input.OldMeterFinal is { } finalText)
                {
                    var final = UsageNumbers.Parse(finalText, next.Unit);
                    // The old meter's final value must not be below the last saved value.
                    if (prev is { } last && final < last)
                        throw new InvalidStoreCommandException(
                            "The old meter's final reading cannot be below its last recorded reading.");
                    // Usage is carried only when both a last reading and a consumed summary exist.
                    // For example, with consumed 120, last 500 and final 530, carried is 120 + 530
                    // − 500 = 150.
                    if (prev is { } lastReading && context.Summary.Consumed is { } consumed)
                        carried = UsageNumbers.Parse(consumed, next.Unit) + final - lastReading;
                }
                // After a replacement, the new meter's reading becomes the baseline that counting
                // starts from.
                next = next with { BaselineReading = UsageNumbers.Text(reading) };
                next = next with { CarriedUsage = carried is { } c ? UsageNumbers.Text(c) : null };
                // The carried text is parsed again in the unit, and the result is discarded, so
                // only that parse's checks matter.
                if (next.CarriedUsage is not null) UsageNumbers.Parse(next.CarriedUsage, next.Unit);
            }
            if (input.Kind == "baseline")
            {
                // The referenced calibration must be one of the context's baseline options, or the
                // command throws.
                if (!context.BaselineOptions.Any(c => c.RevisionId == input.CalibrationRevisionId))
                    throw new InvalidStoreCommandException(
                        "A baseline adoption must reference the latest completed passing full calibration. Refresh and review it first.");
                next = AdoptUsageBaseline(next, reading, input.CalibrationRevisionId, tx);
            }
            // The meter reading is set for every non-configure kind, after any baseline adoption.
            next = next with { MeterReading = UsageNumbers.Text(reading) };
        }
        // The old final value is normalised through Parse and Text before it is stored.
        var oldFinal = input.Kind == "replacement" && input.OldMeterFinal is { } old
            ? UsageNumbers.Text(UsageNumbers.Parse(old, next.Unit)) : null;
        // The previous revision id becomes SupersedesRevisionId, which chains each usage row to
        // the one it replaces.
        next = StampUsage(next, commandId, row?.RevisionId, gage.RevisionId, input.Kind,
            input.Reason?.Trim(), requestHash, oldFinal, actor, tx);
        // The action name is the kind prefixed with "usage.", and the action carries the trimmed
        // reason and the request id.
        var action = StoreSchema.InsertAction(connection, tx, actor, "usage." + input.Kind, "1", null,
            "accepted", next.Reason, input.RequestId.ToString("D"));
        // The revision row and the gage-version target are written under the same action, then
        // committed together.
        InsertValidatedRow(tx, action, next);
        InsertActionTarget(tx, action, "GageRevision", gage.EntityId, gage.RevisionId);
        CommitDomainCommand(tx);
        return next;
    }

    /// <summary>
    /// Today's date in the shop time zone. Single requires exactly one current shop row.
    /// </summary>
    private DateOnly UsageToday(SqliteTransaction tx) =>
        ShopClock.Today(ReadCurrentRows<ShopRevision>(tx).Single().TimeZoneId);

    // Explicit adoption of the recorded reading as the new baseline (never a
    // save side effect): counting starts here; carried == 0 by definition.
    private UsageRevision AdoptUsageBaseline(UsageRevision row, decimal reading, string calibrationId,
        SqliteTransaction tx) => row with {
            MeterReading = UsageNumbers.Text(reading), BaselineReading = UsageNumbers.Text(reading),
            CarriedUsage = "0", BaselineCalibrationRevisionId = calibrationId,
            BaselineRecordedAtUtc = DateTimeOffset.UtcNow, BaselineRecordedOn = UsageToday(tx),
            BaselineSource = "adopted_now_earlier_use_not_counted"
        };

    /// <summary>
    /// Sets the revision identity, the supersession link, the kind, the hash and the recorder
    /// snapshot. It also records the UTC time and the shop-local date.
    /// </summary>
    private UsageRevision StampUsage(UsageRevision row, string id, string? previous, string? gageRevisionId,
        string kind, string? reason, string hash, string? oldFinal, ActorSnapshot actor, SqliteTransaction tx) =>
        row with {
            RevisionId = id, SupersedesRevisionId = previous, GageRevisionId = gageRevisionId, Kind = kind,
            Reason = reason, RequestHash = hash, OldMeterFinal = oldFinal, RecordedAtUtc = DateTimeOffset.UtcNow,
            RecordedOn = UsageToday(tx), RecordedBy = actor.DisplayName,
            RecorderWindowsSid = actor.WindowsSid, RecorderMachineName = actor.MachineName,
            RecorderAccountRevisionId = actor.AccountRevisionId
        };

    /// <summary>
    /// Explicit baseline adoption tied to the just-completed passing full
    /// calibration: earlier use before adoption is not counted.
    /// </summary>
    private void AppendCompletionUsage(SqliteTransaction tx, string command, CalibrationRecordInput input,
        CalibrationRevision completed, GageRevision gage, ActorSnapshot actor)
    {
        // The method does nothing when the calibration input carries no completion usage.
        if (input.CompletionUsage is not { } usage) return;
        // The reader validates the completion usage and returns the usage row to supersede.
        var row = StoreReader.ValidateCompletionUsage(connection, input);
        var adopted = AdoptUsageBaseline(row, UsageNumbers.Parse(usage.Reading, row.Unit), completed.RevisionId, tx);
        // The row id is derived from the calibration request id, and the hash covers the whole
        // calibration input. No old meter final applies here.
        adopted = StampUsage(adopted, "usage-completion:" + input.RequestId, row.RevisionId, gage.RevisionId,
            "completion", "Explicit baseline adopted now with passing full calibration; earlier use before " +
            "adoption is not counted.", AccessPasswords.Subject(JsonSerializer.Serialize(input)), null, actor, tx);
        // The row is attached to the caller's action, so it commits or rolls back with the
        // calibration.
        InsertValidatedRow(tx, command, adopted);
    }

    /// <summary>
    /// Releases a completed verification check as a checkout authorization bound
    /// to the exact reviewed gage version and evidence, and records the resulting
    /// availability status.
    /// </summary>
    public VerificationCheckRelease ReleaseVerificationCheck(VerificationReleaseProposal input, string reviewHash,
        ActorSnapshot requester, ActorSnapshot? approvingManager = null)
    {
        // Actors are validated before the transaction starts, and the manager is validated only
        // when one is supplied.
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(requester);
        if (approvingManager is not null) ValidateActor(approvingManager);
        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, requester, false);
        // This manager check runs before the replay lookup, so a replay with a manager is also
        // checked against the current manager access.
        if (approvingManager is not null) DemandManager(tx, approvingManager.AccountRevisionId ?? "");
        var id = "check-release:" + input.RequestId;
        // The hash covers both the proposal and the review hash, so the same request with a
        // different review does not count as a replay.
        var requestHash = AccessPasswords.Subject(JsonSerializer.Serialize(new { input, reviewHash }));
        var prior = ReadRows<VerificationCheckRelease>(tx, false).SingleOrDefault(r => r.RevisionId == id);
        if (prior is not null)
        {
            // The manager ids are compared too. A replay that drops or changes the approving
            // manager is rejected, even when the content is the same.
            if (prior.RequestHash != requestHash ||
                prior.RequesterAccountRevisionId != requester.AccountRevisionId ||
                prior.RequesterWindowsSid != requester.WindowsSid ||
                prior.ManagerAccountRevisionId != approvingManager?.AccountRevisionId)
                throw new InvalidStoreCommandException("This release request already records different content or people. It cannot be overwritten.");
            return prior;
        }

        var context = StoreReader.ReadVerificationReleaseContext(connection, tx, input);
        var review = context.Review;
        // The reader recomputes the review hash from the current evidence. A mismatch means the
        // form is stale, and nothing has been written yet.
        if (review.ReviewHash != reviewHash)
            throw new InvalidStoreCommandException("The evidence, files, gage or access policy changed. Refresh the release review; nothing was saved.");
        if (review.RequiresManager && approvingManager is null)
            throw new InvalidStoreCommandException("A Manager must authenticate for this release. The operator keeps their current permissions.");
        // Without a manager, the requester is the approver. Otherwise, the manager snapshot takes
        // its display name from the account that DemandManager returns.
        var approver = approvingManager is null ? requester : approvingManager with {
            DisplayName = DemandManager(tx, approvingManager.AccountRevisionId!).DisplayName
        };
        // The action is recorded under the approver, while the release row keeps requester and
        // manager separately.
        var action = StoreSchema.InsertAction(connection, tx, approver, "verification.release", "1", null,
            "accepted", input.Reason.Trim(), input.RequestId.ToString("D"));
        var row = new VerificationCheckRelease {
            RevisionId = id, EntityId = id, ExternalKey = id, CalibrationRevisionId = context.Calibration.RevisionId,
            ReviewedGageRevisionId = context.Gage.RevisionId, RequestedBy = requester.DisplayName,
            RequesterWindowsSid = requester.WindowsSid, RequesterAccountRevisionId = requester.AccountRevisionId,
            ApprovedBy = approvingManager is null ? null : approver.DisplayName,
            ManagerAccountRevisionId = approvingManager?.AccountRevisionId,
            RecordedAtUtc = DateTimeOffset.UtcNow, Reason = input.Reason.Trim(),
            EvidenceSummary = input.EvidenceSummary.Trim(), RequestHash = requestHash,
            ReviewHash = reviewHash, SnapshotJson = review.SnapshotJson
        };
        InsertValidatedRow(tx, action, row);
        InsertActionTarget(tx, action, "CalibrationRevision", context.Calibration.EntityId, context.Calibration.RevisionId);
        // An existing status definition is reused when its name matches and it is active and on
        // the due list. For "Restricted use" it must also carry the reviewed-restricted meaning.
        var currentReleaseStatus = ReadCurrentRows<StatusDefinitionRevision>(tx).FirstOrDefault(s =>
            s.Name == review.AvailabilityAfterRelease && !s.IsRetired && s.ParticipatesInDueList &&
            (review.AvailabilityAfterRelease != "Restricted use" || s.Meaning == "reviewed_restricted_use"));
        // These two outcomes are calibration statuses and go through EnsureCalibrationStatus
        // rather than the lookup.
        var calibrationStatus = review.AvailabilityAfterRelease is "Out of Tolerance" or "Failed verification check";
        var statusId = calibrationStatus
            ? EnsureCalibrationStatus(tx, action, review.AvailabilityAfterRelease)
            : currentReleaseStatus?.RevisionId ?? NewRevisionId("check-service-status");
        // A definition row is inserted only when a new id was generated because no usable
        // definition existed.
        if (!calibrationStatus && statusId != currentReleaseStatus?.RevisionId)
            InsertValidatedRow(tx, action, new StatusDefinitionRevision {
                RevisionId = statusId, EntityId = statusId, ExternalKey = statusId,
                Name = review.AvailabilityAfterRelease,
                Meaning = review.AvailabilityAfterRelease == "Restricted use" ? "reviewed_restricted_use" : null,
                ParticipatesInDueList = true,
                Color = review.AvailabilityAfterRelease == "Restricted use" ? "#b07824" : "#3f7448"
            });
        // The gage state is appended with the chosen status, the effective date and the release
        // reason.
        AppendCalibrationGageState(tx, action, context.Gage, statusId, input.EffectiveOn,
            "Verification check release review: " + row.Reason, null, null, false, "calibration_completion",
            null, false, null, false);
        CommitDomainCommand(tx);
        return row;
    }

    /// <summary>
    /// Copies any register row under a new revision id that supersedes the original. Because `with`
    /// clones the runtime type, the cast back to T succeeds.
    /// </summary>
    internal static T SupersedingCopy<T>(T row) where T : RegisterRow =>
        (T)((RegisterRow)row with {
            RevisionId = NewRevisionId("cal-gage-fact"),
            SupersedesRevisionId = row.RevisionId
        });

    /// <summary>
    /// The with-copy keeps the runtime type. The copy gets a fresh id and points back to the row it
    /// supersedes.
    /// </summary>
    internal static T Revise<T>(T row) where T : RegisterRow => (T)((RegisterRow)row with { RevisionId = NewRevisionId("cal-gage-fact"), SupersedesRevisionId = row.RevisionId });

    /// <summary>
    /// Whitespace-only or null input becomes null, and anything else is trimmed.
    /// </summary>
    internal static string? TrimOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    internal static string? OptionalShortText(string? value, string label)
    {
        // Length and control characters are checked on the untrimmed value, so surrounding spaces
        // count toward the limit of 200.
        if (value?.Length > 200 || (value is not null && value.Any(char.IsControl)))
            throw new InvalidStoreCommandException(label + " must be at most 200 characters without control characters.");
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    internal static string? OptionalText(string? value, int maximum, string label, bool multiline = false)
    {
        // When multiline is set, tab, newline and carriage return are allowed, and every other
        // control character is rejected.
        if (value?.Length > maximum || (value is not null &&
            value.Any(c => char.IsControl(c) && !(multiline && c is '\t' or '\n' or '\r'))))
            throw new InvalidStoreCommandException(
                $"{label} must be at most {maximum} characters without unsupported control characters.");
        // After trimming, CRLF pairs become LF, while a lone CR is kept.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace("\r\n", "\n");
    }

    /// <summary>
    /// Holds a calculated calibration record with two date flags and an optional calendar revision
    /// id.
    /// </summary>
    internal sealed record CompletionCalculation(CalibrationRevision Record, bool ManualDateRequired, bool NeedsManualDate)
    {
        public string? CalendarRevisionId { get; init; }
    }
}
