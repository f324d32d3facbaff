using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using static AllaVia.Store.SchemaRegistry;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    public GageWriteResult SaveGage(GageRecordInput input, ActorSnapshot actor, string? correlationId = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        ValidateGageInput(input);

        using SqliteTransaction transaction = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(transaction, actor, false);
        // If this claim request id was already recorded, its earlier result is returned and
        // nothing is written. A repeated submit therefore cannot take a second number.
        if (input.NumberClaim is { } claim && ReadGageNumberClaim(transaction, claim.RequestId, actor) is { } existingClaim)
            return existingClaim;
        NumberSequenceRevision? claimedSequence = PrepareGageNumberClaim(transaction, input);
        GageRevision? currentGage = input.GageUuid is { } requestedGageUuid
            ? ReadCurrentRows<GageRevision>(transaction).SingleOrDefault(row => row.GageUuid == requestedGageUuid)
            : null;
        bool create = currentGage is null;
        // A create must arrive with no expected revision id and an edit must name one. A requested
        // uuid that matches no current gage is treated as a create, so sending an expected id for
        // it fails here.
        if (create != string.IsNullOrWhiteSpace(input.ExpectedRevisionId))
            throw new InvalidStoreCommandException(create
                ? "The gage to edit does not exist. Reload the register and try again."
                : "A new gage cannot name an existing revision.");
        // Optimistic concurrency check. The save is refused unless the current revision is exactly
        // the one the editor opened, compared by ordinal string.
        if (currentGage is not null && !StringComparer.Ordinal.Equals(currentGage.RevisionId, input.ExpectedRevisionId))
            throw new InvalidStoreCommandException("This gage changed after the record was opened. Reload it before saving another revision.");
        string humanGageId = input.HumanGageId;
        // Rows of the same gage are excluded, so a gage keeps its own number. The comparison is
        // ordinal, so ids differing only in case are not duplicates.
        if (ReadCurrentRows<GageRevision>(transaction).FirstOrDefault(row =>
                row.GageUuid != input.GageUuid && StringComparer.Ordinal.Equals(row.HumanGageId, humanGageId)) is { } duplicate)
            throw new DuplicateGageIdException(humanGageId, duplicate.GageUuid, duplicate.Description);
        // Precedence is the existing gage, then the uuid the caller supplied, then a fresh one.
        var gageUuid = currentGage?.GageUuid ?? input.GageUuid ?? Guid.NewGuid();
        if (input.ClonedFromGageUuid is { } cloneSource && !ReadCurrentRows<GageRevision>(transaction).Any(row => row.GageUuid == cloneSource))
            throw new InvalidStoreCommandException("The source gage for this clone no longer exists.");

        // The action row is written first so that every lookup and revision created below can be
        // tied to its id.
        string actionId = StoreSchema.InsertAction(connection, transaction, actor, create ? "gage.create" : "gage.revise", "1", null, "accepted", create ? "Gage created through the record UI." : "Gage superseding revision saved through the record UI.", correlationId);
        // The latest event wins by EffectiveOn. Ties are broken by the higher revision id,
        // compared by ordinal.
        var existingStatus = currentGage is null ? null : ReadCurrentRows<StatusEvent>(transaction).Where(row => row.GageRevisionId == currentGage.RevisionId).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal).FirstOrDefault();
        var existingAssignment = currentGage is null ? null : ReadCurrentRows<AssignmentEvent>(transaction).Where(row => row.GageRevisionId == currentGage.RevisionId).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal).FirstOrDefault();
        // SingleOrDefault throws if more than one current row is attached to the gage revision.
        var existingSchedule = currentGage is null ? null : ReadCurrentRows<ScheduleRevision>(transaction).SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);
        var existingDetermination = currentGage is null ? null : ReadCurrentRows<IntervalDeterminationRevision>(transaction).SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);
        var existingPostedDue = currentGage is null ? null : ReadCurrentRows<PostedDueDate>(transaction).SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);
        var existingAttachment = currentGage is null ? null : ReadCurrentRows<AttachmentLink>(transaction).SingleOrDefault(row => row.TargetRevisionId == currentGage.RevisionId && StringComparer.Ordinal.Equals(row.Purpose, "gage_photo"));
        var existingDetail = currentGage is null ? null : ReadCurrentRows<GageDetailRevision>(transaction).SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);

        // True only for a plain create. Edits and clones seed lookups from existing revision ids
        // instead.
        bool inheritLookups = create && input.ClonedFromGageUuid is null;
        var status = string.IsNullOrWhiteSpace(input.Status?.DisplayName) ? null : ResolveStatus(transaction, actionId, input.Status, input.StatusParticipatesInDueList, create, existingStatus?.StatusDefinitionRevisionId);
        // A gage that was already "Restricted use" can be saved unchanged without an approval.
        // This holds only while its status definition stays the same and the meaning is not
        // reviewed_restricted_use.
        bool presentationOnlyStatus = currentGage?.RestrictedUseApprovalRevisionId is null && existingStatus is not null &&
            status?.RevisionId == existingStatus.StatusDefinitionRevisionId && status.Meaning != "reviewed_restricted_use";
        if (StringComparer.OrdinalIgnoreCase.Equals(status?.Name, "Restricted use") &&
            currentGage?.RestrictedUseApprovalRevisionId is null && !presentationOnlyStatus)
            throw new InvalidStoreCommandException("Restricted use requires a reviewed range in the calibration's Affected work page.");
        // Availability rules apply only when an edit changes the status definition. Clearing the
        // status also counts as a change.
        if (currentGage is not null && status?.RevisionId != existingStatus?.StatusDefinitionRevisionId)
        {
            var previousStatus = ReadRows<StatusDefinitionRevision>(transaction, includeDevelopment: false).SingleOrDefault(s => s.RevisionId == existingStatus?.StatusDefinitionRevisionId);
            // && binds tighter than ||. Leaving an approved restricted-use status and entering
            // "Restricted use" are both refused here.
            if (currentGage.RestrictedUseApprovalRevisionId is not null && previousStatus?.Name == "Restricted use" ||
                StringComparer.OrdinalIgnoreCase.Equals(status?.Name, "Restricted use"))
                throw new InvalidStoreCommandException("Use the calibration review to change restricted-use availability. Other fields remain editable.");
            if (StoreReader.PendingVerificationFailures(connection, gageUuid).Count > 0)
                throw new InvalidStoreCommandException("This gage has a failed Verification Check. Record its release review before changing availability. Other fields remain editable.");
            if (previousStatus?.Name == "Out of Tolerance")
                throw new InvalidStoreCommandException("This gage is Out of Tolerance. Use Manager return to service in its calibration's Affected work page. Other gage fields remain editable.");
            // All revisions of the gage are collected, because a calibration may reference an
            // older revision than the current one.
            var gageIds = ReadRows<GageRevision>(transaction, includeDevelopment: false).Where(g => g.GageUuid == gageUuid).Select(g => g.RevisionId).ToHashSet(StringComparer.Ordinal);
            var workflowCalibrations = ReadCurrentRows<CalibrationWorkflowRevision>(transaction).Select(w => w.CalibrationRevisionId).ToHashSet(StringComparer.Ordinal);
            // Only in-progress calibrations that also have a current workflow row block the
            // change.
            if (ReadCurrentRows<CalibrationRevision>(transaction).Any(c => gageIds.Contains(c.GageRevisionId) && c.State == CalibrationState.InProgress && workflowCalibrations.Contains(c.RevisionId)))
                throw new InvalidStoreCommandException("This gage is Out for Calibration while its calibration is In Progress. Complete that work before changing availability; other gage fields remain editable.");
        }
        var kind = string.IsNullOrWhiteSpace(input.Kind?.DisplayName) ? null : ResolvePickListItem(transaction, actionId, "kind", "Gage kind", input.Kind, inheritLookups, currentGage?.TypePickListItemRevisionId ?? (input.ClonedFromGageUuid is null ? null : input.Kind.RevisionId));
        var manufacturer = input.Manufacturer is null ? null : ResolveOrganization(transaction, actionId, input.Manufacturer, "manufacturer", inheritLookups, currentGage?.ManufacturerOrganizationRevisionId ?? (input.ClonedFromGageUuid is null ? null : input.Manufacturer.RevisionId));
        // Unlike the kind and manufacturer, the unit is seeded only from a clone and never from
        // the current gage.
        var unit = input.MeasurementUnit is not null && !string.IsNullOrWhiteSpace(input.MeasurementUnit.DisplayName)
            ? ResolvePickListItem(transaction, actionId, "measurement_unit", "Measurement unit", input.MeasurementUnit, inheritLookups, input.ClonedFromGageUuid is null ? null : input.MeasurementUnit.RevisionId)
            : null;
        // This is only true when the gage holds a restricted-use approval. Units are compared
        // trimmed and case-insensitive, so "mm" and " MM" count as equal. A minimum moving from 0
        // to 0.5 counts as a change.
        bool rangeChanged = currentGage?.RestrictedUseApprovalRevisionId is not null && (currentGage.RangeMinimum != input.RangeMinimum ||
            currentGage.RangeMaximum != input.RangeMaximum || !StringComparer.OrdinalIgnoreCase.Equals(currentGage.MeasurementUnit?.Trim(), unit?.DisplayName.Trim()));
        // When an approved range no longer matches, the status is switched to Out of Tolerance
        // instead of saving "Restricted use". The status event reason below records why.
        if (rangeChanged && status?.Name == "Restricted use")
        {
            string pending = EnsureCalibrationStatus(transaction, actionId, "Out of Tolerance");
            status = ReadRows<StatusDefinitionRevision>(transaction, includeDevelopment: false).Single(s => s.RevisionId == pending);
        }
        var place = input.StorageLocation is null || string.IsNullOrWhiteSpace(input.StorageLocation.DisplayName) ? null : ResolvePlace(transaction, actionId, input.StorageLocation, "storage", inheritLookups, currentGage?.HomePlaceRevisionId);
        var (ownerPerson, ownerOrg) = ResolveOwner(transaction, actionId, input.Owner, input.OwnershipKind, inheritLookups, currentGage?.OwnerPersonRevisionId, currentGage?.OwnerOrganizationRevisionId);
        var defaultProvider = input.Calibrator is null || string.IsNullOrWhiteSpace(input.Calibrator.DisplayName) ? null : ResolveOrganization(transaction, actionId, input.Calibrator, "calibrator", inheritLookups, currentGage?.DefaultProviderOrganizationRevisionId);
        var supplier = input.Supplier is null || string.IsNullOrWhiteSpace(input.Supplier.DisplayName) ? null : ResolveOrganization(transaction, actionId, input.Supplier, "supplier", inheritLookups, existingDetail?.SupplierOrganizationRevisionId);
        // The revision id is generated before the template is appended, so the template can
        // reference it.
        string revisionId = NewRevisionId("gage");
        // The entity id stays stable across revisions. Only the revision id and external key
        // change.
        string entityId = currentGage?.EntityId ?? "gage:" + gageUuid.ToString("D");
        string? templateRevisionId = AppendTestPointTemplate(transaction, actionId, input, gageUuid, revisionId, humanGageId, currentGage?.TemplateRevisionId);
        // Using `with` on the current gage carries forward every field not listed here. On a
        // create, the initializer values are all overwritten again below.
        var gage = (currentGage ?? new GageRevision
        {
            RevisionId = revisionId,
            EntityId = entityId,
            ExternalKey = "UI:GAGE:" + gageUuid.ToString("D"),
            GageUuid = gageUuid,
            HumanGageId = humanGageId,
            Description = Clean(input.Description) ?? string.Empty,
            OwnershipKind = "owned"
        }) with
        {
            RevisionId = revisionId,
            EntityId = entityId,
            ExternalKey = "UI:GAGE:" + gageUuid.ToString("D") + ":" + revisionId,
            SupersedesRevisionId = currentGage?.RevisionId,
            GageUuid = gageUuid,
            HumanGageId = humanGageId,
            Description = Clean(input.Description) ?? string.Empty,
            Notes = Clean(input.Notes),
            TypePickListItemRevisionId = kind?.RevisionId,
            ManufacturerOrganizationRevisionId = manufacturer?.RevisionId,
            Model = Clean(input.Model),
            SerialNumber = Clean(input.SerialNumber),
            AssetNumber = Clean(input.AssetNumber),
            TraceabilityIdentifier = Clean(input.TraceabilityIdentifier),
            IsReferenceStandard = input.IsReferenceStandard,
            HomePlaceRevisionId = place?.RevisionId,
            ServiceDate = input.InServiceDate,
            RetirementDate = input.RetirementDate,
            OwnerPersonRevisionId = ownerPerson,
            OwnerOrganizationRevisionId = ownerOrg,
            OwnershipKind = Clean(input.OwnershipKind) ?? string.Empty,
            DefaultProviderOrganizationRevisionId = defaultProvider?.RevisionId,
            EstimatedCalibrationHours = input.EstimatedCalibrationHours,
            EstimatedCalibrationCost = input.EstimatedCalibrationCost,
            MeasurementUnit = unit?.DisplayName,
            RangeMinimum = input.RangeMinimum,
            RangeMaximum = input.RangeMaximum,
            Resolution = input.Resolution,
            ClonedFromGageUuid = currentGage?.ClonedFromGageUuid ?? input.ClonedFromGageUuid,
            TemplateRevisionId = templateRevisionId
        };
        // Identity is established only once, on the first revision.
        if (create)
            EnsureGageIdentity(transaction, actionId, gage);
        // The gage row goes in first, because every row appended below references gage.RevisionId.
        InsertValidatedRow(transaction, actionId, gage);
        InsertActionTarget(transaction, actionId, "GageRevision", gage.EntityId, gage.RevisionId);

        // A detail revision is appended on every save, even when no detail field changed.
        var detail = new GageDetailRevision
        {
            RevisionId = NewRevisionId("gage-detail"),
            EntityId = existingDetail?.EntityId ?? "gage-detail:" + gageUuid.ToString("D"),
            ExternalKey = "UI:GAGE-DETAIL:" + gageUuid.ToString("D") + ":" + revisionId,
            SupersedesRevisionId = existingDetail?.RevisionId,
            GageRevisionId = gage.RevisionId,
            DrawingNumber = Clean(input.DrawingNumber),
            DrawingDate = input.DrawingDate,
            ChangeLevel = Clean(input.ChangeLevel),
            PurchaseDate = input.PurchaseDate,
            PurchaseCost = input.PurchaseCost,
            SupplierOrganizationRevisionId = supplier?.RevisionId,
            GracePeriodDays = input.GracePeriodDays
        };
        InsertValidatedRow(transaction, actionId, detail);

        if (status is not null)
        {
            // The latest gage revision may have no status event of its own. In that case the
            // newest event across all revisions of this gage is found, so the new event supersedes
            // it rather than starting a second chain.
            if (existingStatus is null && currentGage is not null)
            {
                var revisions = ReadRows<GageRevision>(transaction, includeDevelopment: false)
                    .Where(row => row.GageUuid == gageUuid).Select(row => row.RevisionId).ToHashSet(StringComparer.Ordinal);
                existingStatus = ReadCurrentRows<StatusEvent>(transaction)
                    .Where(row => revisions.Contains(row.GageRevisionId))
                    .OrderByDescending(row => row.EffectiveOn)
                    .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                    .FirstOrDefault();
            }
            var statusEvent = new StatusEvent
            {
                RevisionId = NewRevisionId("status-event"),
                EntityId = existingStatus?.EntityId ?? "gage-status:" + gageUuid.ToString("D"),
                ExternalKey = "UI:GAGE-STATUS:" + gageUuid.ToString("D") + ":" + revisionId,
                SupersedesRevisionId = existingStatus?.RevisionId,
                GageRevisionId = gage.RevisionId,
                StatusDefinitionRevisionId = status.RevisionId,
                EffectiveOn = input.EffectiveOn,
                Reason = rangeChanged ? "Measuring range or unit changed; review restricted use before use" :
                    create ? "Initial status" : "Status recorded with gage revision"
            };
            InsertValidatedRow(transaction, actionId, statusEvent);
        }

        // The previous due date is taken from the determination first, then the posted due date,
        // then the manual schedule date.
        var (gageSchedule, postedSourceDate) = BuildSchedule(
            input.Schedule, gage, existingSchedule,
            existingDetermination?.NextDueDate ?? existingPostedDue?.LocalDueDate ?? existingSchedule?.ManualDueDate);
        gageSchedule = SelectScheduleCalendar(transaction, gageSchedule, existingSchedule, input.Schedule.Calendar);
        // The due date is recalculated only when the schedule is not preserved, no next due date
        // was typed, and a source date exists. This relies on LastCalibrationDate being set
        // whenever the branch runs.
        if (!input.Schedule.PreserveExisting && input.Schedule.NextDueDate is null && postedSourceDate is not null)
        {
            var gageCalendars = ReadRows<SkipCalendarRevision>(transaction, includeDevelopment: false)
                .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
            gageSchedule = StoreReader.CurrentCalculationCalendar(gageSchedule, gageCalendars);
            postedSourceDate = CalculateIntervalDue(input.Schedule.LastCalibrationDate!.Value, gageSchedule, gageCalendars,
                ReadRows<SkipCalendarDate>(transaction, includeDevelopment: false));
        }
        InsertValidatedRow(transaction, actionId, gageSchedule);
        // A determination is written only when an interval value is given. It is marked
        // copied_from_sibling when the gage is a clone.
        if (input.Schedule.IntervalValue is int offeredOrSelected)
        {
            var determination = new IntervalDeterminationRevision
            {
                RevisionId = NewRevisionId("interval-determination"),
                EntityId = existingDetermination?.EntityId ?? "interval-determination:" + gageUuid.ToString("D"),
                ExternalKey = "UI:INTERVAL-DETERMINATION:" + gageUuid.ToString("D") + ":" + revisionId,
                SupersedesRevisionId = existingDetermination?.RevisionId,
                GageRevisionId = gage.RevisionId,
                ScheduleRevisionId = gageSchedule.RevisionId,
                DeterminationKind = input.ClonedFromGageUuid is null ? "shop_entered" : "copied_from_sibling",
                SelectedIntervalValue = offeredOrSelected,
                SelectedIntervalUnit = input.Schedule.IntervalUnit,
                OfferedIntervalValue = null,
                OfferedIntervalUnit = null,
                LastCalibrationDate = input.Schedule.LastCalibrationDate,
                NextDueDate = postedSourceDate,
                Citation = null,
                CitationUri = null,
                DeterminedOn = input.EffectiveOn
            };
            // Preserving keeps the earlier determination's values and entity. It only re-points
            // the determination at the new gage and schedule revisions.
            if (input.Schedule.PreserveExisting && existingDetermination is not null)
                determination = existingDetermination with
                {
                    RevisionId = determination.RevisionId,
                    ExternalKey = determination.ExternalKey,
                    SupersedesRevisionId = existingDetermination.RevisionId,
                    GageRevisionId = gage.RevisionId,
                    ScheduleRevisionId = gageSchedule.RevisionId
                };
            InsertValidatedRow(transaction, actionId, determination);
        }
        if (postedSourceDate is not null)
        {
            var posted = new PostedDueDate
            {
                RevisionId = NewRevisionId("posted-due"),
                EntityId = existingPostedDue?.EntityId ?? "posted-due:" + gageUuid.ToString("D"),
                ExternalKey = "UI:POSTED-DUE:" + gageUuid.ToString("D") + ":" + revisionId,
                SupersedesRevisionId = existingPostedDue?.RevisionId,
                GageRevisionId = gage.RevisionId,
                ScheduleRevisionId = gageSchedule.RevisionId,
                LocalDueDate = postedSourceDate.Value,
                Provenance = input.Schedule.NextDueDate is null ? "ui_interval_from_last_calibration" : "ui_manual_due",
                PostedOn = input.EffectiveOn,
                SourceNote = input.Schedule.NextDueDate is null
                    ? $"Calculated from shop-entered last calibration date {input.Schedule.LastCalibrationDate:yyyy-MM-dd}."
                    : "Next due date entered by the shop."
            };
            // As with the determination, preserving copies the earlier posted date and only
            // re-points it at the new revisions.
            if (input.Schedule.PreserveExisting && existingPostedDue is not null)
                posted = existingPostedDue with
                {
                    RevisionId = posted.RevisionId,
                    ExternalKey = posted.ExternalKey,
                    SupersedesRevisionId = existingPostedDue.RevisionId,
                    GageRevisionId = gage.RevisionId,
                    ScheduleRevisionId = gageSchedule.RevisionId
                };
            InsertValidatedRow(transaction, actionId, posted);
        }
        AppendAssignment(transaction, actionId, input, gage, existingAssignment);
        AppendProcedures(transaction, actionId, input, gage);
        AppendCustomFields(transaction, actionId, input, gage);
        AppendPhoto(transaction, actionId, input, gage, existingAttachment);
        AppendRecordFiles(transaction, actionId, "GageRevision", currentGage?.RevisionId, gage.RevisionId, input.Files);
        // The number claim is recorded last, after the gage row it points to exists.
        AppendGageNumberClaim(transaction, claimedSequence, gage, actor, correlationId);
        // Any exception before this point leaves the transaction uncommitted, and disposing it
        // rolls back every appended row.
        CommitDomainCommand(transaction);
        return new GageWriteResult(gageUuid, revisionId, actionId, create, false);
    }
}
