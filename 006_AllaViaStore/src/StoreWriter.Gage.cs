/*
 * Saves one gage revision inside a transaction the caller supplies, and returns the stored result
 * instead of writing again when the same number-claim request was already handled. It first
 * validates the input and access, then checks the expected revision, the uniqueness of the human
 * gage ID and the clone source. Next it records an action row whose id is passed to every later
 * write, and it reads the status, assignment, schedule, interval, due date, photo and detail rows
 * attached to the current revision. It resolves lookup values and enforces the availability rules,
 * then writes the gage as a superseding copy followed by its dependent rows. The number claim is
 * appended last.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter
{
    /// <summary>
    /// Every read and write below goes through this one transaction and the shared connection, so
    /// all the rows see the same snapshot and the same action id.
    /// </summary>
    private GageWriteResult SaveGageInTransaction(
        GageRecordInput input,
        ActorSnapshot actor,
        string? correlationId,
        SqliteTransaction transaction)
    {
        // The input is validated and record access is demanded before anything is read, so a
        // rejected caller learns nothing about existing gages.
        ValidateGageInput(input);
        DemandRecordAccess(transaction, actor);
        var claim = input.NumberClaim;
        // A retried request with the same claim RequestId gets back the result recorded by its
        // first run, which makes the save idempotent per request.
        if (claim is not null)
        {
            var existing = ReadGageNumberClaim(transaction, claim.RequestId, actor);
            if (existing is not null)
                return existing;
        }

        // The prepared claim is held until the very end and passed to AppendGageNumberClaim, after
        // the new gage revision exists.
        var numberAssignment = PrepareGageNumberClaim(transaction, input);
        // The gage is null when no GageUuid is given or no current row has it. SingleOrDefault
        // throws if two current rows share one uuid.
        var currentGage = input.GageUuid is null ? null : ReadCurrentRows<GageRevision>(transaction)
            .SingleOrDefault(row => row.GageUuid == input.GageUuid.Value);
        var isNew = currentGage is null;
        // A new gage must carry no expected revision and an edit must carry one. For example, a
        // GageUuid that is not found together with ExpectedRevisionId "r1" gives isNew true with a
        // revision named, so the save is rejected. An unknown GageUuid with no expected revision
        // is saved as a new gage under that uuid.
        if (isNew == !string.IsNullOrWhiteSpace(input.ExpectedRevisionId))
            throw new InvalidStoreCommandException(isNew
                ? "The gage to edit does not exist. Reload the register and try again."
                : "A new gage cannot name an existing revision.");
        // Optimistic concurrency: an ordinal string compare against the revision the editor opened
        // rejects any save made after another revision landed.
        if (currentGage is not null && currentGage.RevisionId != input.ExpectedRevisionId)
            throw new InvalidStoreCommandException(
                "This gage changed after the record was opened. Reload it before saving another revision.");
        var humanGageId = input.HumanGageId;
        // Rows of the same gage are skipped so that an edit can keep its own number. For a new
        // gage with a null GageUuid, every current row is compared. The match on HumanGageId is
        // exact and case-sensitive.
        var duplicateId = ReadCurrentRows<GageRevision>(transaction).FirstOrDefault(row =>
            row.GageUuid != input.GageUuid && row.HumanGageId == humanGageId);
        if (duplicateId is not null)
            throw new DuplicateGageIdException(
                humanGageId, duplicateId.GageUuid, duplicateId.Description);
        // An existing gage keeps its uuid, a new gage uses the supplied uuid if there is one, and
        // otherwise a fresh one is generated.
        var gageUuid = currentGage?.GageUuid ?? input.GageUuid ?? Guid.NewGuid();
        if (input.ClonedFromGageUuid is not null && !ReadCurrentRows<GageRevision>(transaction)
            .Any(row => row.GageUuid == input.ClonedFromGageUuid.Value))
            throw new InvalidStoreCommandException("The source gage for this clone no longer exists.");

        // The action is inserted before the availability checks below. Its id tags every row
        // written later, and its kind and note differ for create and revise.
        var actionId = StoreSchema.InsertAction(
            connection,
            transaction,
            actor,
            isNew ? "gage.create" : "gage.revise",
            "1",
            null,
            "accepted",
            isNew ? "Gage created through the record UI."
                  : "Gage superseding revision saved through the record UI.",
            correlationId
        );
        // Only events on the current revision are read. The latest EffectiveOn wins, and ties go
        // to the ordinally greatest RevisionId.
        var existingStatus = currentGage is null
            ? null
            : ReadCurrentRows<StatusEvent>(transaction)
                .Where(row => row.GageRevisionId == currentGage.RevisionId)
                .OrderByDescending(row => row.EffectiveOn)
                .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
        var existingAssignment = currentGage is null
            ? null
            : ReadCurrentRows<AssignmentEvent>(transaction)
                .Where(row => row.GageRevisionId == currentGage.RevisionId)
                .OrderByDescending(row => row.EffectiveOn)
                .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
        // These lookups use SingleOrDefault, so more than one current row for the revision throws
        // instead of picking one.
        var existingSchedule = currentGage is null
            ? null
            : ReadCurrentRows<ScheduleRevision>(transaction)
                .SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);
        var existingInterval = currentGage is null
            ? null
            : ReadCurrentRows<IntervalDeterminationRevision>(transaction)
                .SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);
        var existingPostedDue = currentGage is null
            ? null
            : ReadCurrentRows<PostedDueDate>(transaction)
                .SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);
        // Only the link with the ordinal purpose "gage_photo" counts as the photo. Other
        // attachments on the revision are ignored here.
        var existingPhoto = currentGage is null
            ? null
            : ReadCurrentRows<AttachmentLink>(transaction)
                .SingleOrDefault(row => row.TargetRevisionId == currentGage.RevisionId
                    && StringComparer.Ordinal.Equals(row.Purpose, "gage_photo"));
        var existingDetail = currentGage is null
            ? null
            : ReadCurrentRows<GageDetailRevision>(transaction)
                .SingleOrDefault(row => row.GageRevisionId == currentGage.RevisionId);
        // True only for a brand-new gage that is not a clone. It is passed unchanged to every
        // resolver below.
        var cloneCarryDetail = isNew && input.ClonedFromGageUuid is null;

        // A blank status name leaves status null, and then no status event is written. Only a new
        // gage may create a status definition.
        var status = string.IsNullOrWhiteSpace(input.Status?.DisplayName)
            ? null
            : ResolveStatus(
                transaction,
                actionId,
                input.Status,
                input.StatusParticipatesInDueList,
                isNewGage: isNew,
                allowedHistoricalRevisionId: existingStatus?.StatusDefinitionRevisionId
            );
        // True when the gage has no approval, already had a status event, resubmits that same
        // status definition, and the status meaning is not "reviewed_restricted_use". In that case
        // an unchanged status passes the check below.
        var preservesReviewedRestriction = currentGage?.RestrictedUseApprovalRevisionId is null
            && existingStatus is not null
            && status?.RevisionId == existingStatus.StatusDefinitionRevisionId
            && status.Meaning != "reviewed_restricted_use";
        // The name match ignores case. Choosing Restricted use without an approval on the gage is
        // rejected unless the exemption above applies.
        if (string.Equals(status?.Name, "Restricted use", StringComparison.OrdinalIgnoreCase)
            && currentGage?.RestrictedUseApprovalRevisionId is null
            && !preservesReviewedRestriction)
            throw new InvalidStoreCommandException(
                "Restricted use requires a reviewed range in the calibration's Affected work page.");
        // The availability rules run only for an existing gage whose resolved status differs from
        // its latest event, including a change to or from no status.
        if (currentGage is not null
            && status?.RevisionId != existingStatus?.StatusDefinitionRevisionId)
        {
            // ReadRows is used here, not ReadCurrentRows, so the definition is found even if it
            // has since been superseded.
            var currentStatus = ReadRows<StatusDefinitionRevision>(transaction).SingleOrDefault(s =>
                s.RevisionId == existingStatus?.StatusDefinitionRevisionId);
            // The && binds tighter than ||. The save throws if an approved gage is leaving an
            // exact-case "Restricted use" status, or if the new status is Restricted use in any
            // case.
            if (currentGage.RestrictedUseApprovalRevisionId is not null
                    && currentStatus?.Name == "Restricted use"
                || string.Equals(status?.Name, "Restricted use", StringComparison.OrdinalIgnoreCase))
                throw new InvalidStoreCommandException(
                    "Use the calibration review to change restricted-use availability. Other fields remain editable.");
            if (StoreReader.PendingVerificationFailures(connection, gageUuid).Count > 0)
                throw new InvalidStoreCommandException(
                    "This gage has a failed Verification Check. Record its release review before changing availability. Other fields remain editable.");
            if (currentStatus?.Name == "Out of Tolerance")
                throw new InvalidStoreCommandException(
                    "This gage is Out of Tolerance. Use Manager return to service in its calibration's Affected work page. Other gage fields remain editable.");
            // Calibrations may point at older revisions of this gage, so every revision id of the
            // gage is collected, not just the current one.
            var gageIds = ReadRows<GageRevision>(transaction)
                .Where(g => g.GageUuid == gageUuid)
                .Select(g => g.RevisionId)
                .ToHashSet(StringComparer.Ordinal);
            var workflowCalibrations = ReadCurrentRows<CalibrationWorkflowRevision>(transaction)
                .Select(w => w.CalibrationRevisionId)
                .ToHashSet(StringComparer.Ordinal);
            // Availability is blocked while any planned calibration of any revision of this gage
            // has a current workflow row.
            if (ReadCurrentRows<CalibrationRevision>(transaction).Any(c =>
                gageIds.Contains(c.GageRevisionId)
                    && c.State == CalibrationState.Draft
                    && workflowCalibrations.Contains(c.RevisionId)))
                throw new InvalidStoreCommandException(
                    "This gage is Out for Calibration while its calibration is In Progress. Complete that work before changing availability; other gage fields remain editable.");
        }

        // Without a current gage, a clone passes its input item's own RevisionId as the prior
        // value. An uncloned new gage passes null.
        var kind = string.IsNullOrWhiteSpace(input.Kind?.DisplayName)
            ? null
            : ResolvePickListItem(
                transaction,
                actionId,
                "kind",
                "Gage kind",
                input.Kind,
                cloneCarryDetail,
                currentGage?.TypePickListItemRevisionId
                    ?? (input.ClonedFromGageUuid is null ? null : input.Kind.RevisionId)
            );
        var manufacturer = input.Manufacturer is null
            ? null
            : ResolveOrganization(
                transaction,
                actionId,
                input.Manufacturer,
                "manufacturer",
                cloneCarryDetail,
                currentGage?.ManufacturerOrganizationRevisionId
                    ?? (input.ClonedFromGageUuid is null ? null : input.Manufacturer.RevisionId)
            );
        // A null Department is distinct from one with a blank name. The gage record below keeps
        // the old department for null but clears it for blank.
        var department = string.IsNullOrWhiteSpace(input.Department?.DisplayName)
            ? null
            : ResolvePickListItem(
                transaction,
                actionId,
                "department",
                "Department",
                input.Department,
                cloneCarryDetail,
                currentGage?.DepartmentPickListItemRevisionId);
        // The prior value comes only from a clone's input and never from the current gage, unlike
        // kind and manufacturer.
        var unit = input.MeasurementUnit is null
            || string.IsNullOrWhiteSpace(input.MeasurementUnit.DisplayName)
            ? null
            : ResolvePickListItem(
                transaction,
                actionId,
                "measurement_unit",
                "Measurement unit",
                input.MeasurementUnit,
                cloneCarryDetail,
                input.ClonedFromGageUuid is null ? null : input.MeasurementUnit.RevisionId);
        // Set only for a gage with a restricted-use approval whose range or unit changed. The unit
        // is compared trimmed and without regard to case. Example: approved 0–25 "mm" and input
        // 0–50 "MM" gives true because of the maximum, not the unit.
        var restrictedUse = currentGage?.RestrictedUseApprovalRevisionId is not null &&
            (currentGage.RangeMinimum != input.RangeMinimum ||
             currentGage.RangeMaximum != input.RangeMaximum ||
             !StringComparer.OrdinalIgnoreCase.Equals(currentGage.MeasurementUnit?.Trim(), unit?.DisplayName.Trim()));
        // An unchanged Restricted use status on a changed range is swapped for the Out of
        // Tolerance definition. The returned id is re-read to get its full row.
        if (restrictedUse && status?.Name == "Restricted use")
        {
            var holdId = EnsureCalibrationStatus(transaction, actionId, "Out of Tolerance");
            status = ReadRows<StatusDefinitionRevision>(transaction)
                .Single(s => s.RevisionId == holdId);
        }
        var location = input.StorageLocation is null || string.IsNullOrWhiteSpace(input.StorageLocation.DisplayName)
            ? null
            : ResolvePlace(
                transaction,
                actionId,
                input.StorageLocation,
                "storage",
                cloneCarryDetail,
                currentGage?.HomePlaceRevisionId);
        // Owner is resolved even when no owner is given. Its Person and Organization ids go
        // straight onto the gage.
        var owner = ResolveOwner(
            transaction,
            actionId,
            input.Owner,
            input.OwnershipKind,
            cloneCarryDetail,
            currentGage?.OwnerPersonRevisionId,
            currentGage?.OwnerOrganizationRevisionId);
        var provider = input.Calibrator is null || string.IsNullOrWhiteSpace(input.Calibrator.DisplayName)
            ? null
            : ResolveOrganization(
                transaction,
                actionId,
                input.Calibrator,
                "calibrator",
                cloneCarryDetail,
                currentGage?.DefaultProviderOrganizationRevisionId);
        // The prior supplier comes from the detail row, because the gage record does not hold it.
        var supplier = input.Supplier is null || string.IsNullOrWhiteSpace(input.Supplier.DisplayName)
            ? null
            : ResolveOrganization(
                transaction,
                actionId,
                input.Supplier,
                "supplier",
                cloneCarryDetail,
                existingDetail?.SupplierOrganizationRevisionId
            );

        // The new revision id is created before the template so that the template and every child
        // row can point at it.
        var revisionId = NewRevisionId("gage");
        var gageEntityId = currentGage?.EntityId ?? $"gage:{gageUuid:D}";
        var templateRevisionId = AppendTestPointTemplate(
            transaction,
            actionId,
            input,
            gageUuid,
            revisionId,
            humanGageId,
            currentGage?.TemplateRevisionId
        );
        // For a new gage the initializer only supplies a base. The with-expression then sets every
        // listed property, and unlisted ones, such as the restricted-use approval, carry over from
        // the current revision.
        var gage = (currentGage ?? new GageRevision
        {
            RevisionId = revisionId,
            EntityId = gageEntityId,
            ExternalKey = $"UI:GAGE:{gageUuid:D}",
            GageUuid = gageUuid,
            HumanGageId = humanGageId,
            Description = Clean(input.Description) ?? "",
            OwnershipKind = "owned",
        })
            with
        {
            RevisionId = revisionId,
            EntityId = gageEntityId,
            ExternalKey = $"UI:GAGE:{gageUuid:D}:{revisionId}",
            GageUuid = gageUuid,
            HumanGageId = humanGageId,
            Description = Clean(input.Description) ?? "",
            Notes = Clean(input.Notes),
            TypePickListItemRevisionId = kind?.RevisionId,
            DepartmentPickListItemRevisionId = input.Department is null
                ? currentGage?.DepartmentPickListItemRevisionId
                : department?.RevisionId,
            ManufacturerOrganizationRevisionId = manufacturer?.RevisionId,
            Model = Clean(input.Model),
            SerialNumber = Clean(input.SerialNumber),
            AssetNumber = Clean(input.AssetNumber),
            TraceabilityIdentifier = Clean(input.TraceabilityIdentifier),
            IsReferenceStandard = input.IsReferenceStandard,
            HomePlaceRevisionId = location?.RevisionId,
            ServiceDate = input.InServiceDate,
            RetirementDate = input.RetirementDate,
            OwnerPersonRevisionId = owner.PersonRevisionId,
            OwnerOrganizationRevisionId = owner.OrganizationRevisionId,
            OwnershipKind = Clean(input.OwnershipKind) ?? "",
            DefaultProviderOrganizationRevisionId = provider?.RevisionId,
            EstimatedCalibrationHours = input.EstimatedCalibrationHours,
            EstimatedCalibrationCost = input.EstimatedCalibrationCost,
            MeasurementUnit = unit?.DisplayName,
            RangeMinimum = input.RangeMinimum,
            RangeMaximum = input.RangeMaximum,
            Resolution = input.Resolution,
            ClonedFromGageUuid = currentGage?.ClonedFromGageUuid
                ?? input.ClonedFromGageUuid,
            TemplateRevisionId = templateRevisionId,
            SupersedesRevisionId = currentGage?.RevisionId,
        };
        // The identity row is created only for a new gage and before its first revision row is
        // inserted.
        if (isNew)
            EnsureGageIdentity(transaction, actionId, gage);
        InsertValidatedRow(transaction, actionId, gage);
        InsertActionTarget(
            transaction,
            actionId,
            "GageRevision",
            gage.EntityId,
            gage.RevisionId
        );
        // A detail revision is written on every save and supersedes the previous detail when one
        // exists.
        var detail = new GageDetailRevision
        {
            RevisionId = NewRevisionId("gage-detail"),
            EntityId = existingDetail?.EntityId ?? $"gage-detail:{gageUuid:D}",
            ExternalKey = $"UI:GAGE-DETAIL:{gageUuid:D}:{revisionId}",
            SupersedesRevisionId = existingDetail?.RevisionId,
            GageRevisionId = gage.RevisionId,
            DrawingNumber = Clean(input.DrawingNumber),
            DrawingDate = input.DrawingDate,
            ChangeLevel = Clean(input.ChangeLevel),
            PurchaseDate = input.PurchaseDate,
            PurchaseCost = input.PurchaseCost,
            SupplierOrganizationRevisionId = supplier?.RevisionId,
            GracePeriodDays = input.GracePeriodDays,
        };
        InsertValidatedRow(transaction, actionId, detail);
        if (status is not null)
        {
            // When the current revision has no status event, the latest event across all revisions
            // of the gage is used. This keeps the status entity chain unbroken rather than
            // starting a new one.
            if (existingStatus is null && currentGage is not null)
            {
                var revisions = ReadRows<GageRevision>(transaction)
                    .Where(row => row.GageUuid == gageUuid).Select(row => row.RevisionId)
                    .ToHashSet(StringComparer.Ordinal);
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
                ExternalKey = $"UI:GAGE-STATUS:{gageUuid:D}:{revisionId}",
                SupersedesRevisionId = existingStatus?.RevisionId,
                GageRevisionId = gage.RevisionId,
                StatusDefinitionRevisionId = status.RevisionId,
                EffectiveOn = input.EffectiveOn,
                Reason = restrictedUse ? "Measuring range or unit changed; review restricted use before use" : isNew ? "Initial status" : "Status recorded with gage revision",
            };
            InsertValidatedRow(transaction, actionId, statusEvent);
        }
        // The fallback due date prefers the interval determination, then the posted due date, then
        // the schedule's manual date.
        var (schedule, dueDate) = BuildSchedule(
            input.Schedule,
            gage,
            existingSchedule,
            existingInterval?.NextDueDate ?? existingPostedDue?.LocalDueDate ?? existingSchedule?.ManualDueDate
        );
        schedule = SelectScheduleCalendar(
            transaction,
            schedule,
            existingSchedule,
            input.Schedule.Calendar);
        // The due date is recalculated from the last calibration only when the caller neither
        // preserves the schedule nor enters a next due date. The Value access throws if
        // LastCalibrationDate is null here.
        if (!input.Schedule.PreserveExisting
            && input.Schedule.NextDueDate is null
            && dueDate is not null)
        {
            // ToDictionary throws if two calendar rows share a revision id.
            var revisionCalendars = ReadRows<SkipCalendarRevision>(transaction)
                .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
            schedule = StoreReader.CurrentCalculationCalendar(schedule, revisionCalendars);
            var lastCalibration = input.Schedule.LastCalibrationDate!.Value;
            dueDate = CalculateIntervalDue(
                lastCalibration,
                schedule,
                revisionCalendars,
                ReadRows<SkipCalendarDate>(transaction)
            );
        }
        // The schedule is inserted after the calendar is chosen and the due date is calculated, so
        // the stored row carries the calendar actually used.
        InsertValidatedRow(transaction, actionId, schedule);
        // An interval determination is written only when an interval value was entered.
        if (input.Schedule.IntervalValue is { } selectedIntervalValue)
        {
            var determination = new IntervalDeterminationRevision
            {
                RevisionId = NewRevisionId("interval-determination"),
                EntityId = existingInterval?.EntityId
                    ?? $"interval-determination:{gageUuid:D}",
                ExternalKey = $"UI:INTERVAL-DETERMINATION:{gageUuid:D}:{revisionId}",
                SupersedesRevisionId = existingInterval?.RevisionId,
                GageRevisionId = gage.RevisionId,
                ScheduleRevisionId = schedule.RevisionId,
                DeterminationKind = input.ClonedFromGageUuid is null
                    ? "shop_entered" : "copied_from_sibling",
                SelectedIntervalValue = selectedIntervalValue,
                SelectedIntervalUnit = input.Schedule.IntervalUnit,
                OfferedIntervalValue = null,
                OfferedIntervalUnit = null,
                LastCalibrationDate = input.Schedule.LastCalibrationDate,
                NextDueDate = dueDate,
                Citation = null,
                CitationUri = null,
                DeterminedOn = input.EffectiveOn,
            };
            // When preserving, the old determination is copied unchanged except for its identity
            // and links, so the new values built above are dropped.
            if (input.Schedule.PreserveExisting && existingInterval is not null)
            {
                determination = existingInterval with
                {
                    RevisionId = determination.RevisionId,
                    ExternalKey = determination.ExternalKey,
                    SupersedesRevisionId = existingInterval.RevisionId,
                    GageRevisionId = gage.RevisionId,
                    ScheduleRevisionId = schedule.RevisionId,
                };
            }
            InsertValidatedRow(transaction, actionId, determination);
        }
        // A due date is posted only when one resulted. Otherwise the previous posted due row is
        // not superseded.
        if (dueDate is not null)
        {
            var postedDue = new PostedDueDate
            {
                RevisionId = NewRevisionId("posted-due"),
                EntityId = existingPostedDue?.EntityId
                    ?? $"posted-due:{gageUuid:D}",
                ExternalKey = $"UI:POSTED-DUE:{gageUuid:D}:{revisionId}",
                SupersedesRevisionId = existingPostedDue?.RevisionId,
                GageRevisionId = gage.RevisionId,
                ScheduleRevisionId = schedule.RevisionId,
                LocalDueDate = dueDate.Value,
                Provenance = input.Schedule.NextDueDate is null
                    ? "ui_interval_from_last_calibration"
                    : "ui_manual_due",
                PostedOn = input.EffectiveOn,
                SourceNote = input.Schedule.NextDueDate is null
                    ? $"Calculated from shop-entered last calibration date {input.Schedule.LastCalibrationDate:yyyy-MM-dd}."
                    : "Next due date entered by the shop.",
            };
            // This follows the same preserve rule as the determination: keep the old posted date
            // and relink it to the new revision and schedule.
            if (input.Schedule.PreserveExisting && existingPostedDue is not null)
            {
                postedDue = existingPostedDue with
                {
                    RevisionId = postedDue.RevisionId,
                    ExternalKey = postedDue.ExternalKey,
                    SupersedesRevisionId = existingPostedDue.RevisionId,
                    GageRevisionId = gage.RevisionId,
                    ScheduleRevisionId = schedule.RevisionId,
                };
            }
            InsertValidatedRow(transaction, actionId, postedDue);
        }
        // These appends all need the inserted gage revision id, so they run after the gage row
        // exists.
        AppendAssignment(transaction, actionId, input, gage, existingAssignment);
        AppendProcedures(transaction, actionId, input, gage);
        AppendCustomFields(transaction, actionId, input, gage);
        AppendPhoto(transaction, actionId, input, gage, existingPhoto);
        AppendRecordFiles(
            transaction,
            actionId,
            "GageRevision",
            currentGage?.RevisionId,
            gage.RevisionId,
            input.Files
        );
        // Recording the claim last means a retry finds it only after the whole save has gone
        // through, and the retry then returns this result.
        AppendGageNumberClaim(
            transaction,
            numberAssignment,
            gage,
            actor,
            correlationId
        );
        return new(gageUuid, revisionId, actionId, isNew, false);
    }
}
