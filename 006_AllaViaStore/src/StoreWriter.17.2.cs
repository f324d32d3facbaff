using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static AllaVia.Store.StoreBootstrap;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
	public UsageRevision RecordUsage(UsageInput input, ActorSnapshot actor)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		ArgumentNullException.ThrowIfNull(input);
		ValidateActor(actor);
		if (input.RequestId == Guid.Empty || input.GageUuid == Guid.Empty || input.Kind is not ("configure" or "reading" or "correction" or "replacement" or "baseline"))
			throw new InvalidStoreCommandException("Choose a usage operation for a saved gage.");
		// Reason is optional only for plain readings. The length limit applies before trimming.
		if (input.Reason?.Length > 5000 || (input.Kind != "reading" && string.IsNullOrWhiteSpace(input.Reason)))
			throw new InvalidStoreCommandException("Explain the usage setup or adjustment (up to 5,000 characters). Earlier readings stay in history.");
		if ((input.OldMeterFinal is not null && input.Kind != "replacement") || (input.CalibrationRevisionId is not null && input.Kind != "baseline"))
			throw new InvalidStoreCommandException("An old meter final belongs only to replacement; a calibration reference belongs only to explicit baseline adoption.");
		// The transaction takes the write lock up front, so the duplicate check, the revision
		// check and the insert cannot interleave with another writer.
		using var tx = connection.BeginTransaction(deferred: false);
		DemandRecordAccess(tx, actor, input.Kind != "reading");
		var id = "usage:" + input.RequestId.ToString("D");
		// The request hash covers every input field, so replaying a RequestId with any changed
		// value is rejected rather than returning the earlier row.
		var requestHash = AccessPasswords.Subject(JsonSerializer.Serialize(input));
		var existing = ReadRows<UsageRevision>(tx).SingleOrDefault(r => r.RevisionId == id);
		if (existing is not null)
		{
			// A replay must match both the content and the recorder identity. Only then is the
			// stored revision returned unchanged, so retries are idempotent.
			if (existing.RequestHash != requestHash || existing.RecorderAccountRevisionId != actor.AccountRevisionId || existing.RecorderWindowsSid != actor.WindowsSid || existing.RecorderMachineName != actor.MachineName)
				throw new InvalidStoreCommandException("This usage request was already recorded with different details or recorder. It cannot be overwritten.");
			return existing;
		}
		var context = StoreReader.ReadUsageContext(connection, input.GageUuid);
		var current = context.Current;
		// This is an optimistic concurrency check. The form's ExpectedRevisionId must equal the
		// current revision, and both are null before the first configure.
		if (current?.RevisionId != input.ExpectedRevisionId)
			throw new InvalidStoreCommandException("Usage changed while this form was open. Refresh and review the saved readings; nothing was recorded.");
		var gage = ReadCurrentRows<GageRevision>(tx).Single(g => g.GageUuid == input.GageUuid);
		if (current is null && input.Kind != "configure") throw new InvalidStoreCommandException("Configure an optional usage limit first.");
		// The placeholder is only reachable for configure, which overwrites unit, limit, rule and
		// enforcement. The empty RevisionId is replaced by StampUsage.
		var before = current ?? new UsageRevision { RevisionId = "", EntityId = "usage:" + gage.GageUuid, ExternalKey = id, GageEntityId = gage.EntityId, GageUuid = gage.GageUuid, GageRevisionId = gage.RevisionId, Kind = "", Unit = "uses", Limit = "1", CountingRule = "", Enforcement = "warn", RecordedBy = "", RecorderWindowsSid = "", RecorderMachineName = "", RequestHash = "" };
		var row = before;
		if (input.Kind == "configure")
		{
			if (input.Unit is not ("uses" or "cycles" or "hours" or "days-used") || input.Enforcement is not ("warn" or "block") || input.Enabled is null || string.IsNullOrWhiteSpace(input.CountingRule) || input.CountingRule.Length > 500 || input.CountingRule.Any(char.IsControl) || UsageNumbers.Parse(input.Limit!, input.Unit) <= 0m)
				throw new InvalidStoreCommandException("Choose a positive usage limit, unit, counting rule and warning or checkout-block policy.");
			// Readings taken under a different unit or counting rule are not comparable, so meter,
			// baseline and carried usage are cleared.
			if (row.Unit != input.Unit || row.CountingRule != input.CountingRule.Trim()) row = row with { MeterReading = null, BaselineReading = null, CarriedUsage = null, BaselineCalibrationRevisionId = null, BaselineRecordedAtUtc = null, BaselineRecordedOn = null, BaselineSource = null };
			row = row with { Enabled = input.Enabled.Value, Unit = input.Unit, Limit = UsageNumbers.Text(UsageNumbers.Parse(input.Limit!, input.Unit)), CountingRule = input.CountingRule.Trim(), Enforcement = input.Enforcement };
		}
		else
		{
			var value = UsageNumbers.Parse(input.Reading!, row.Unit);
			var last = row.MeterReading is null ? null : (decimal?)UsageNumbers.Parse(row.MeterReading, row.Unit);
			// Equal readings are accepted. Only a decrease is refused, and decreases must go
			// through correction or replacement with a reason.
			if (input.Kind == "reading" && last is decimal prior && value < prior) throw new InvalidStoreCommandException("The meter reading decreased. Use Adjust meter with a reason for a correction or replacement.");
			if (input.Kind == "correction" && row.BaselineReading is not null && value < UsageNumbers.Parse(row.BaselineReading, row.Unit)) throw new InvalidStoreCommandException("A correction cannot put the meter below its recorded baseline. Use replacement for a changed meter, or explicitly review the baseline.");
			if (input.Kind == "replacement")
			{
				decimal? carried = null;
				if (input.OldMeterFinal is { } finalText)
				{
					var final = UsageNumbers.Parse(finalText, row.Unit);
					if (last is decimal previous && final < previous) throw new InvalidStoreCommandException("The old meter's final reading cannot be below its last recorded reading.");
					// Usage on the old meter since its last reading is added to what was already
					// consumed. For example, with consumed 40, last reading 100 and old final 112,
					// the carried usage is 40 + 112 - 100 = 52. It stays null unless both the last
					// reading and the consumed total exist.
					if (last is decimal l && context.Summary.Consumed is { } consumed) carried = UsageNumbers.Parse(consumed, row.Unit) + final - l;
				}
				// The new meter's first reading becomes its baseline, so later consumption is
				// measured from it plus any carried usage.
				row = row with { BaselineReading = UsageNumbers.Text(value), CarriedUsage = carried is null ? null : UsageNumbers.Text(carried.Value) };
				if (row.CarriedUsage is not null) UsageNumbers.Parse(row.CarriedUsage, row.Unit);
			}
			if (input.Kind == "baseline")
			{
				if (!context.BaselineOptions.Any(c => c.RevisionId == input.CalibrationRevisionId))
					throw new InvalidStoreCommandException("A baseline adoption must reference the latest completed passing full calibration. Refresh and review it first.");
				// Adoption resets carried usage to 0, so use before this point no longer counts
				// toward the limit.
				row = AdoptUsageBaseline(row, value, input.CalibrationRevisionId!, tx);
			}
			row = row with { MeterReading = UsageNumbers.Text(value) };
		}
		// The old final is stored in the unit's normalized text form, and only for replacement.
		var oldFinal = input.Kind == "replacement" && input.OldMeterFinal is { } text ? UsageNumbers.Text(UsageNumbers.Parse(text, row.Unit)) : null;
		row = StampUsage(row, id, current?.RevisionId, gage.RevisionId, input.Kind, input.Reason?.Trim(), requestHash, oldFinal, actor, tx);
		var command = StoreSchema.InsertAction(connection, tx, actor, "usage." + input.Kind, "1", null, "accepted", row.Reason, input.RequestId.ToString("D"), null);
		InsertValidatedRow(tx, command, row);
		InsertActionTarget(tx, command, "GageRevision", gage.EntityId, gage.RevisionId);
		CommitDomainCommand(tx);
		return row;
	}

	/// <summary>
	/// Single requires exactly one shop row. The date follows the shop's time zone, not the
	/// machine's.
	/// </summary>
	DateOnly UsageToday(SqliteTransaction tx) => ShopClock.Today(ReadCurrentRows<ShopRevision>(tx).Single().TimeZoneId);
	UsageRevision AdoptUsageBaseline(UsageRevision row, decimal reading, string calibrationId, SqliteTransaction tx) => row with
	{
		MeterReading = UsageNumbers.Text(reading),
		BaselineReading = UsageNumbers.Text(reading),
		CarriedUsage = "0",
		BaselineCalibrationRevisionId = calibrationId,
		BaselineRecordedAtUtc = DateTimeOffset.UtcNow,
		BaselineRecordedOn = UsageToday(tx),
		BaselineSource = "adopted_now_earlier_use_not_counted"
	};
	UsageRevision StampUsage(UsageRevision row, string id, string? previous, string gageRevisionId, string kind, string? reason, string hash, string? oldFinal, ActorSnapshot actor, SqliteTransaction tx) => row with
	{
		RevisionId = id,
		SupersedesRevisionId = previous,
		GageRevisionId = gageRevisionId,
		Kind = kind,
		Reason = reason,
		RequestHash = hash,
		OldMeterFinal = oldFinal,
		RecordedAtUtc = DateTimeOffset.UtcNow,
		RecordedOn = UsageToday(tx),
		RecordedBy = actor.DisplayName,
		RecorderWindowsSid = actor.WindowsSid,
		RecorderMachineName = actor.MachineName,
		RecorderAccountRevisionId = actor.AccountRevisionId
	};
	void AppendCompletionUsage(SqliteTransaction tx, string command, CalibrationRecordInput input, CalibrationRevision completed, GageRevision gage, ActorSnapshot actor)
	{
		var completion = input.CompletionUsage;
		// Without completion usage, no usage revision is written for the calibration.
		if (completion is null) return;
		var existing = StoreReader.ValidateCompletionUsage(connection, input);
		var row = AdoptUsageBaseline(existing, UsageNumbers.Parse(completion.Reading, existing.Unit), completed.RevisionId, tx);
		row = StampUsage(row, "usage-completion:" + input.RequestId, existing.RevisionId, gage.RevisionId, "completion", "Explicit baseline adopted now with passing full calibration; earlier use before adoption is not counted.", AccessPasswords.Subject(JsonSerializer.Serialize(input)), null, actor, tx);
		InsertValidatedRow(tx, command, row);
	}
	public VerificationCheckRelease ReleaseVerificationCheck(VerificationReleaseProposal input, string reviewHash, ActorSnapshot requester, ActorSnapshot? approvingManager = null)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		ArgumentNullException.ThrowIfNull(input);
		ValidateActor(requester);
		if (approvingManager is not null) ValidateActor(approvingManager);
		using var tx = connection.BeginTransaction(deferred: false);
		DemandRecordAccess(tx, requester);
		if (approvingManager is not null) DemandManager(tx, approvingManager.AccountRevisionId ?? "");
		var id = "check-release:" + input.RequestId.ToString("D");
		// The review hash is part of the request hash, so the same request against a different
		// review conflicts.
		var requestHash = AccessPasswords.Subject(JsonSerializer.Serialize(new { input, reviewHash }));
		var existing = ReadRows<VerificationCheckRelease>(tx).SingleOrDefault(r => r.RevisionId == id);
		if (existing is not null)
		{
			// A replay must also name the same manager. A missing manager only matches a release
			// that was stored without one.
			if (existing.RequestHash != requestHash || existing.RequesterAccountRevisionId != requester.AccountRevisionId || existing.RequesterWindowsSid != requester.WindowsSid || existing.ManagerAccountRevisionId != approvingManager?.AccountRevisionId)
				throw new InvalidStoreCommandException("This release request already records different content or people. It cannot be overwritten.");
			return existing;
		}
		var context = StoreReader.ReadVerificationReleaseContext(connection, tx, input);
		var review = context.Review;
		if (review.ReviewHash != reviewHash) throw new InvalidStoreCommandException("The evidence, files, gage or access policy changed. Refresh the release review; nothing was saved.");
		if (review.RequiresManager && approvingManager is null) throw new InvalidStoreCommandException("A Manager must authenticate for this release. The operator keeps their current permissions.");
		// The manager's display name comes from the stored account, not the supplied snapshot. The
		// action is then recorded under the approver.
		var approver = approvingManager is null ? requester : approvingManager with { DisplayName = DemandManager(tx, approvingManager.AccountRevisionId).DisplayName };
		var command = StoreSchema.InsertAction(connection, tx, approver, "verification.release", "1", null, "accepted", input.Reason.Trim(), input.RequestId.ToString("D"), null);
		var row = new VerificationCheckRelease
		{
			RevisionId = id,
			EntityId = id,
			ExternalKey = id,
			CalibrationRevisionId = context.Calibration.RevisionId,
			ReviewedGageRevisionId = context.Gage.RevisionId,
			RequestedBy = requester.DisplayName,
			RequesterWindowsSid = requester.WindowsSid,
			RequesterAccountRevisionId = requester.AccountRevisionId,
			ApprovedBy = approvingManager is null ? null : approver.DisplayName,
			ManagerAccountRevisionId = approvingManager?.AccountRevisionId,
			RecordedAtUtc = DateTimeOffset.UtcNow,
			Reason = input.Reason.Trim(),
			EvidenceSummary = input.EvidenceSummary.Trim(),
			RequestHash = requestHash,
			ReviewHash = reviewHash,
			SnapshotJson = review.SnapshotJson
		};
		InsertValidatedRow(tx, command, row);
		InsertActionTarget(tx, command, "CalibrationRevision", context.Calibration.EntityId, context.Calibration.RevisionId);
		// An existing status is reused only if it is not retired and is on the due list.
		// "Restricted use" must also carry the reviewed_restricted_use meaning.
		var existingStatus = ReadCurrentRows<StatusDefinitionRevision>(tx).FirstOrDefault(s => s.Name == review.AvailabilityAfterRelease && !s.IsRetired && s.ParticipatesInDueList && (review.AvailabilityAfterRelease != "Restricted use" || s.Meaning == "reviewed_restricted_use"));
		var statusId = review.AvailabilityAfterRelease is "Out of Tolerance" or "Failed verification check" ? EnsureCalibrationStatus(tx, command, review.AvailabilityAfterRelease) : existingStatus?.RevisionId ?? NewRevisionId("check-service-status");
		// A status is created only when no reusable one exists. The two calibration outcomes are
		// handled by EnsureCalibrationStatus instead.
		if (existingStatus is null && review.AvailabilityAfterRelease is not ("Out of Tolerance" or "Failed verification check")) InsertValidatedRow(tx, command, new StatusDefinitionRevision { RevisionId = statusId, EntityId = statusId, ExternalKey = statusId, Name = review.AvailabilityAfterRelease, Meaning = review.AvailabilityAfterRelease == "Restricted use" ? "reviewed_restricted_use" : null, ParticipatesInDueList = true, Color = review.AvailabilityAfterRelease == "Restricted use" ? "#b07824" : "#3f7448" });
		AppendCalibrationGageState(tx, command, context.Gage, statusId, input.EffectiveOn, "Verification check release review: " + row.Reason);
		CommitDomainCommand(tx);
		return row;
	}

	/// <summary>
	/// Web defaults plus numbers written as quoted strings.
	/// </summary>
	static readonly JsonSerializerOptions ApprovalJson = new(JsonSerializerDefaults.Web) { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.WriteAsString };

	internal static string? Normalize(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
	/// <summary>
	/// Whitespace-only input becomes null. Length is measured before trimming.
	/// </summary>
	internal static string? Text(string? value, string label) { if (value?.Length > 200 || value?.Any(char.IsControl) == true) throw new InvalidStoreCommandException($"{label} must be at most 200 characters without control characters."); return Normalize(value); }
	/// <summary>
	/// Multiline text allows newline, carriage return and tab, and CRLF is stored as LF.
	/// </summary>
	internal static string? Long(string? value, int maximum, string label, bool multiline = false) { if (value?.Length > maximum || value?.Any(c => char.IsControl(c) && (!multiline || c is not ('\n' or '\r' or '\t'))) == true) throw new InvalidStoreCommandException($"{label} must be at most {maximum} characters without unsupported control characters."); return Normalize(value)?.Replace("\r\n", "\n"); }

	internal sealed record CompletionCalculation(CalibrationRevision Record, bool ManualDateRequired, bool NeedsManualDate)
	{
		public string? CalendarRevisionId { get; init; }
	}
}
