using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    public static StoreDashboard LoadDashboard(string databasePath)
    {
        using var connection = OpenReadOnly(databasePath);
        // Runs before the marker check and before any read. Moving it later would build the
        // dashboard from rows read before it ran.
        AutomaticCalibrationService.CompleteDueAutomaticCalibrations(connection);
        // A store without the current-record marker yields an empty dashboard. The profile loader
        // at 105 throws in the same case.
        if (CurrentRevisionIds(connection) is null) return new StoreDashboard([], [], [], [], []);
        var gages = ReadSummaries(connection);
        // Each cast must match the row type ReferenceTerms reads for the table at 818. "sites" and
        // "people" yield PersonRevision rows, while "departments" and "organizations" yield
        // OrganizationRevision rows. Changing either side throws InvalidCastException.
        return new StoreDashboard(gages,
            ReadTerms(connection, "sites", "tombstone_site_uuid", revision => DisplayName((PersonRevision)revision).ToDisplay(revision.EntityReference ?? "")),
            ReadTerms(connection, "departments", "tombstone_department_uuid", revision => ((OrganizationRevision)revision).DisplayName.ToDisplay(revision.EntityReference ?? "")),
            ReadTerms(connection, "people", "tombstone_person_uuid", revision => DisplayName((PersonRevision)revision).ToDisplay(revision.EntityReference ?? "")),
            ReadTerms(connection, "organizations", "tombstone_organization_uuid", revision => ((OrganizationRevision)revision).DisplayName.ToDisplay(revision.EntityReference ?? "")));
    }

    /// <summary>
    /// Retired gages are excluded unless includeRetired is set. The due date shown is passed
    /// through CurrentScheduleDue before being returned.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<GageReferenceStandardOption> LoadReferenceStandardOptions(
        string databasePath,
        bool includeRetired = false)
    {
        using var connection = OpenReadOnly(databasePath);
        if (CurrentRevisionIds(connection) is null) return [];
        // Maps every gage revision to its UUID so that due rows from any revision roll up to the
        // gage.
        var gageRevisionToUuid = ReadGages(connection).ToDictionary(row => row.RevisionId, row => row.GageUuid, StringComparer.Ordinal);
        var currentSchedules = ReadSchedules(connection);
        var latestDueByGage = ReadDueDates(connection)
            .Where(row => gageRevisionToUuid.ContainsKey(row.GageRevisionId))
            .GroupBy(row => gageRevisionToUuid[row.GageRevisionId])
            .ToDictionary(group => group.Key, group => group.Max(row => row.LocalDueDate));
        // Verification checks, uncompleted rows and rows without a due date at completion are left
        // out. Group.Max then gives the latest such date per gage.
        var latestCalibrationDueByGage = ReadCalibrationHistory(connection)
            .Where(row => row.State == CalibrationState.Completed && !VerificationChecks.IsCheck(row.WorkType)
                && row.DueDateAtCompletion is not null && gageRevisionToUuid.ContainsKey(row.GageRevisionId))
            .GroupBy(row => gageRevisionToUuid[row.GageRevisionId])
            .ToDictionary(group => group.Key, group => group.Max(row => row.DueDateAtCompletion!.Value));
        return ReadGages(connection)
            .Where(row => includeRetired || row.IsActive)
            .Select(row =>
            {
                // Throws when a revision has more than one current schedule.
                var schedule = currentSchedules.SingleOrDefault(s => s.GageRevisionId == row.RevisionId);
                // A posted due date always wins over the latest due date carried by a completed
                // calibration, even when the calibration's date is later. Both sources are
                // gathered across every revision of the gage.
                var currentDue = latestDueByGage.TryGetValue(row.GageUuid, out var calibrationDue)
                    ? calibrationDue
                    : latestCalibrationDueByGage.TryGetValue(row.GageUuid, out var completedCalibrationDue)
                        ? completedCalibrationDue
                        : (DateOnly?)null;
                return new GageReferenceStandardOption(
                    row.GageUuid,
                    row.HumanGageId,
                    row.Description,
                    row.SerialNumber,
                    CurrentScheduleDue(schedule, currentDue),
                    row.TraceabilityIdentifier);
            })
            .ToArray();
    }

    public static StoreGageProfile LoadGageProfile(string databasePath, string humanGageId)
        => LoadGageProfile(databasePath, humanGageId, includeContent: true);

    public static StoreGageProfile LoadGageProfileMetadata(string databasePath, string humanGageId)
        => LoadGageProfile(databasePath, humanGageId, includeContent: false);

    /// <summary>
    /// The profile is loaded first with photo bytes for every revision. Then only the current
    /// record's photo is re-read without content. Swapping the order would leave the current photo
    /// with bytes.
    /// </summary>
    public static StoreGageHistoricalStateProfile LoadGageHistoricalStateProfile(
        string databasePath,
        string humanGageId,
        long eventId)
    {
        var profile = LoadGageProfile(databasePath, humanGageId, includeContent: true,
            includeHistoricalPhotoBytes: true);
        using var connection = OpenReadOnly(databasePath);
        string? revisionId = connection.QuerySingle(
            "gage_record_events", "revision_id", "event_id", eventId);
        foreach (var record in profile.Revisions)
            if (record.IsCurrent)
                record.Photo = ReadPhoto(connection,
                    profile.Current.RetainedPhoto?.AttachmentRevisionId, includeContent: false);
        // An event with no revision id returns the current record as the selected state.
        if (revisionId is null)
            return new StoreGageHistoricalStateProfile(profile, eventId, null, CurrentRecord: profile.Current);
        var before = connection.QuerySingle(
            "gage_record_observations", "gage_uuid", "revision_id", revisionId);
        var after = connection.QuerySingle(
            "gage_record_observations", "gage_uuid", "catalogued_by_revision_id", revisionId);
        // Single throws when the event's revision is not one of this gage's revisions.
        var selected = profile.Revisions.Single(row =>
            StringComparer.Ordinal.Equals(row.RevisionId, revisionId));
        // The "before" lookup uses Single and throws if its revision is missing from the profile.
        // The "after" lookup uses FirstOrDefault and yields null.
        return new StoreGageHistoricalStateProfile(profile, eventId,
            before is null ? null : profile.Revisions.Single(row =>
                StringComparer.Ordinal.Equals(row.RevisionId, before)),
            after is null ? null : profile.Revisions.FirstOrDefault(row =>
                StringComparer.Ordinal.Equals(row.RevisionId, after)), selected);
    }

    private static StoreGageProfile LoadGageProfile(
        string databasePath,
        string humanGageId,
        bool includeContent,
        bool includeHistoricalPhotoBytes = false)
    {
        using var connection = OpenReadOnly(databasePath);
        var currentRevisions = CurrentRevisionIds(connection) ??
            throw new InvalidOperationException("The store has no current-record marker at version 1.");
        // The argument is passed through ParseRequiredUuid and matched against GageUuid, not
        // HumanGageId. The parse runs once per row inside the lambda.
        var current = ReadGages(connection).FirstOrDefault(gage => gage.GageUuid == ParseRequiredUuid(humanGageId, "Gage ID"))
            ?? throw new InvalidOperationException($"Gage ID {humanGageId} does not exist in the store.");
        var gageUuid = current.GageUuid;
        var allGages = ReadGages(connection).Where(row => row.GageUuid == gageUuid).ToArray();
        // Keeps only revisions that no other revision of this gage supersedes. For A, then B
        // superseding A, then C superseding B, the superseded set is {A, B} and revisionIds is
        // {C}. Every per-revision table below is filtered to this set. Older revisions still get a
        // version at 286, but with no status, assignment, schedule, detail or due rows.
        var superseded = allGages.Select(row => row.SupersedesRevisionId).Where(id => id is not null).Select(id => id!).ToHashSet(StringComparer.Ordinal);
        var revisionIds = allGages.Where(row => !superseded.Contains(row.RevisionId)).Select(row => row.RevisionId).ToHashSet(StringComparer.Ordinal);
        var kinds = ReadPickListItems(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var organizations = ReadOrganizations(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var attribution = ReadAttribution(connection);
        var statusEvents = ReadStatusEvents(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var statusDefinitions = ReadStatusDefinitions(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var assignments = ReadAssignments(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var people = ReadPeople(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var places = ReadPlaces(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var schedules = ReadSchedules(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var skipCalendars = ReadSkipCalendars(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var skipDates = ReadSkipCalendarDates(connection);
        var details = ReadDetails(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var determinations = ReadDeterminations(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var dueDates = ReadDueDates(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var allGageRevisionToUuid = ReadGages(connection).ToDictionary(row => row.RevisionId, row => row.GageUuid, StringComparer.Ordinal);
        // ToDictionary is keyed by gage UUID, so more than one posted due row among the revisions
        // in revisionIds throws here.
        var postedDueByGage = dueDates.Where(row => allGageRevisionToUuid.ContainsKey(row.GageRevisionId)).ToDictionary(row => allGageRevisionToUuid[row.GageRevisionId], row => row.LocalDueDate);
        var calibrationDueByGage = ReadCalibrationHistory(connection)
            .Where(row => row.State == CalibrationState.Completed && !VerificationChecks.IsCheck(row.WorkType)
                && row.DueDateAtCompletion is not null && allGageRevisionToUuid.ContainsKey(row.GageRevisionId))
            .GroupBy(row => allGageRevisionToUuid[row.GageRevisionId])
            .ToDictionary(group => group.Key, group => group.Max(row => row.DueDateAtCompletion!.Value));
        // Posted due first, then the latest completed-calibration due date, otherwise null. For
        // example, a gage with a posted row uses that row even when a calibration has a later
        // date.
        DateOnly? CurrentDue(Guid uuid) => postedDueByGage.TryGetValue(uuid, out var posted)
            ? posted : calibrationDueByGage.TryGetValue(uuid, out var calibration) ? calibration : (DateOnly?)null;
        var testPoints = ReadTestPoints(connection);
        var requiredStandardsByPoint = ReadTestPointRequiredStandards(connection)
            .GroupBy(row => row.TestPointRevisionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        IEnumerable<TestPointRequiredStandard> RequiredStandardsFor(string testPointRevisionId)
            => requiredStandardsByPoint.TryGetValue(testPointRevisionId, out var rows)
                ? rows : Array.Empty<TestPointRequiredStandard>();
        // Keyed on GageUuid, holding the revision of each gage that no other revision supersedes.
        var currentGagesByUuid = CurrentGagesByUuid(connection);
        var procedureLinks = ReadProcedureLinks(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var procedures = ReadProcedures(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var customValues = ReadCustomFieldValues(connection).Where(row => revisionIds.Contains(row.TargetRevisionId)).ToArray();
        var customDefinitions = ReadCustomFieldDefinitions(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var customAllowedItems = ReadCustomFieldAllowedItems(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var calibrationHistory = ReadCalibrationHistory(connection)
            .Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var calibrationAttribution = ReadCalibrationAttribution(connection);
        var links = ReadAttachmentLinks(connection)
            .Where(row => revisionIds.Contains(row.TargetRevisionId) && StringComparer.Ordinal.Equals(row.Purpose, "gage_photo")).ToArray();
        var attachmentIds = links.Select(row => row.AttachmentRevisionId).ToHashSet(StringComparer.Ordinal);
        var attachments = ReadAttachmentRevisions(connection).Where(row => attachmentIds.Contains(row.RevisionId)).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var templates = ReadTemplates(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        GageRecordVersion Version(GageRevision gage)
        {
            // Latest status by EffectiveOn. Ties fall to RecordedAtUtc compared as ordinal
            // strings, which orders correctly only when all timestamps share one fixed-width text
            // format.
            var status = statusEvents.Where(row => row.GageRevisionId == gage.RevisionId).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.RecordedAtUtc, StringComparer.Ordinal).FirstOrDefault();
            StatusDefinitionRevision? statusDefinition = status is not null && statusDefinitions.TryGetValue(status.StatusDefinitionRevisionId, out var foundStatus) ? foundStatus : null;
            var assignment = assignments.Where(row => row.GageRevisionId == gage.RevisionId).OrderByDescending(row => row.AssignedOn).ThenByDescending(row => row.RecordedAtUtc, StringComparer.Ordinal).FirstOrDefault();
            // An assignment that ends before it starts counts as no assignment. It does not fall
            // back to the next older one.
            if (assignment?.EffectiveThrough is { } assignmentEnd && assignmentEnd < assignment.EffectiveOn) assignment = null;
            // SingleOrDefault here and on the next four lines throws when a revision has more than
            // one row of that kind.
            var schedule = schedules.SingleOrDefault(row => row.GageRevisionId == gage.RevisionId);
            var detail = details.SingleOrDefault(row => row.GageRevisionId == gage.RevisionId);
            var determination = determinations.SingleOrDefault(row => row.GageRevisionId == gage.RevisionId);
            var posted = dueDates.SingleOrDefault(row => row.GageRevisionId == gage.RevisionId);
            var linkedAttachment = links.SingleOrDefault(row => row.TargetRevisionId == gage.RevisionId);
            // Photo bytes are read only when content is requested and either this is the current
            // revision or historical bytes were asked for. Otherwise the photo carries metadata
            // only.
            var photo = linkedAttachment is not null && attachments.TryGetValue(linkedAttachment.AttachmentRevisionId, out var photoRevision) ? ReadPhoto(connection, photoRevision, includeContent && (includeHistoricalPhotoBytes || gage.RevisionId == current.RevisionId)) : null;
            var kind = gage.TypePickListItemRevisionId is not null && kinds.TryGetValue(gage.TypePickListItemRevisionId, out var foundKind) ? foundKind : null;
            var organization = gage.ManufacturerOrganizationRevisionId is not null && organizations.TryGetValue(gage.ManufacturerOrganizationRevisionId, out var foundOrganization) ? foundOrganization : null;
            // The indexer throws KeyNotFoundException when a revision has no attribution row.
            var action = attribution[gage.RevisionId];
            // Throws when the unit code does not match exactly one item of the units pick list. A
            // null unit yields null.
            var unitRevision = UnitRevision(gage.MeasurementUnit, kinds, connection);
            var template = gage.TemplateRevisionId is not null && templates.TryGetValue(gage.TemplateRevisionId, out var foundTemplate) ? foundTemplate : null;
            // Test points are ordered by DisplayOrder, then by Ordinal as an ordinal string. A
            // required standard whose gage is not in currentGagesByUuid is dropped without notice.
            var requirements = template is null
                ? Array.Empty<GageTestPointRecord>()
                : testPoints.Where(row => row.TemplateRevisionId == template.RevisionId).OrderBy(row => row.DisplayOrder).ThenBy(row => row.Ordinal, StringComparer.Ordinal).Select(row => new GageTestPointRecord
                {
                    RevisionId = row.RevisionId, Name = row.Name, Kind = row.Kind, Unit = row.Unit,
                    DecimalPrecision = row.DecimalPrecision, Nominal = row.Nominal,
                    Minimum = row.Minimum, Maximum = row.Maximum,
                    LowerTolerance = row.LowerTolerance, UpperTolerance = row.UpperTolerance,
                    ToleranceKind = row.ToleranceKind, Comments = row.Comments,
                    Standards = RequiredStandardsFor(row.RevisionId)
                        .Where(link => currentGagesByUuid.ContainsKey(link.StandardGageUuid))
                        .Select(link =>
                        {
                            var standard = currentGagesByUuid[link.StandardGageUuid];
                            return new GageTestPointStandardRecord(
                                standard.GageUuid,
                                standard.HumanGageId,
                                standard.SerialNumber,
                                CurrentDue(standard.GageUuid),
                                standard.TraceabilityIdentifier,
                                link.RequirementNote);
                        })
                        .OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase).ToArray()
                }).ToArray();
            // Links to unknown procedure revisions are dropped. Text and source note are read only
            // when content is requested; otherwise text is "" and the note is null.
            var gageProcedures = procedureLinks.Where(row => row.GageRevisionId == gage.RevisionId && procedures.ContainsKey(row.ProcedureRevisionId)).Select(row =>
            {
                var procedure = procedures[row.ProcedureRevisionId];
                return new GageProcedureRecord(procedure.RevisionId, procedure.ProcedureIdentity,
                    procedure.RevisionCode, procedure.Title, row.Purpose, procedure.MediaType,
                    includeContent ? ReadProcedureText(connection, procedure) : "",
                    includeContent ? ReadProcedureSourceNote(connection, procedure, null) : null);
            }).OrderBy(row => row.Purpose, StringComparer.Ordinal).ThenBy(row => row.ProcedureIdentity, StringComparer.Ordinal).ToArray();
            var gageCustomFields = customValues.Where(row => row.TargetRevisionId == gage.RevisionId && customDefinitions.ContainsKey(row.DefinitionRevisionId))
                .Select(row =>
                {
                    var definition = customDefinitions[row.DefinitionRevisionId];
                    var allowedItem = row.AllowedItemRevisionId is not null ? customAllowedItems.GetValueOrDefault(row.AllowedItemRevisionId) : null;
                    // A value tied to a known allowed item shows that item's display name.
                    // Otherwise the stored value is shown.
                    return new GageCustomFieldRecord(definition.Name, definition.FieldType, definition.Unit,
                        allowedItem?.DisplayName ?? row.Value);
                })
                .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            var latestCalibration = calibrationHistory.Where(row => row.GageRevisionId == gage.RevisionId && row.State == CalibrationState.Completed && !VerificationChecks.IsCheck(row.WorkType)).OrderByDescending(row => row.PerformedOn).FirstOrDefault();
            var isCurrent = StringComparer.Ordinal.Equals(gage.RevisionId, current.RevisionId);
            // The expected due date is chosen in this order: the interval determination, then the
            // posted due row, then the schedule's manual date. Only for the current revision does
            // it then fall back to CurrentDue.
            var autoExpectedDue = determination?.NextDueDate ?? posted?.LocalDueDate ?? schedule?.ManualDueDate ?? (isCurrent ? CurrentDue(gage.GageUuid) : null);
            // This must run before 219 so that an "after-pass" pause clears the date for every
            // revision, and so that CurrentScheduleDue receives null.
            if (schedule?.PauseKind == "after-pass") autoExpectedDue = null;
            if (isCurrent) autoExpectedDue = CurrentScheduleDue(schedule, autoExpectedDue);
            var calendarRevision = schedule?.SkipCalendarRevisionId;
            var calendarEntityId = calendarRevision is not null
                ? skipCalendars.GetValueOrDefault(calendarRevision)?.EntityId : null;
            var calendarName = calendarRevision is not null
                ? skipCalendars.GetValueOrDefault(calendarRevision)?.Name : null;
            var latestCalibrationAction = latestCalibration is not null && calibrationAttribution.TryGetValue(latestCalibration.RevisionId, out var foundLatestCalibration)
                ? foundLatestCalibration : null;
            return new GageRecordVersion
            {
                GageUuid = gage.GageUuid, RevisionId = gage.RevisionId, IsCurrent = isCurrent,
                HumanGageId = gage.HumanGageId, Description = gage.Description, Notes = gage.Notes,
                Status = statusDefinition?.Name,
                RestrictedUse = ReadRestrictedUse(connection, gage, statusDefinition?.Name),
                StatusRevisionId = statusDefinition?.RevisionId,
                StatusParticipatesInDueList = statusDefinition?.ParticipatesInDueList ?? true,
                Kind = kind?.DisplayName, KindRevisionId = kind?.RevisionId,
                Assignment = AssignmentDisplay(assignment, people, organizations, places),
                AssignmentRevisionId = AssignmentRevision(assignment), AssignmentTargetType = AssignmentTargetType(assignment),
                Manufacturer = organization?.DisplayName, ManufacturerRevisionId = organization?.RevisionId,
                Model = gage.Model, SerialNumber = gage.SerialNumber, AssetNumber = gage.AssetNumber,
                TraceabilityIdentifier = gage.TraceabilityIdentifier,
                IsReferenceStandard = gage.IsReferenceStandard,
                StorageLocation = RevisionDisplay(gage.HomePlaceRevisionId, places),
                StorageLocationRevisionId = gage.HomePlaceRevisionId,
                InServiceDate = gage.ServiceDate, RetirementDate = gage.RetirementDate, Owner = OwnerDisplay(gage, people, organizations),
                OwnerRevisionId = gage.OwnerPersonRevisionId ?? gage.OwnerOrganizationRevisionId,
                OwnerTargetType = gage.OwnerPersonRevisionId is not null ? "person" : gage.OwnerOrganizationRevisionId is not null ? "organization" : null,
                OwnershipKind = gage.OwnershipKind,
                Calibrator = RevisionDisplay(gage.DefaultProviderOrganizationRevisionId, organizations),
                CalibratorRevisionId = gage.DefaultProviderOrganizationRevisionId,
                EstimatedCalibrationHours = gage.EstimatedCalibrationHours,
                EstimatedCalibrationCost = gage.EstimatedCalibrationCost,
                DrawingNumber = detail?.DrawingNumber, DrawingDate = detail?.DrawingDate, ChangeLevel = detail?.ChangeLevel,
                PurchaseDate = detail?.PurchaseDate, PurchaseCost = detail?.PurchaseCost,
                Supplier = RevisionDisplay(detail?.SupplierOrganizationRevisionId, organizations),
                SupplierRevisionId = detail?.SupplierOrganizationRevisionId, GracePeriodDays = detail?.GracePeriodDays,
                MeasurementUnit = gage.MeasurementUnit, MeasurementUnitRevisionId = unitRevision,
                RangeMinimum = gage.RangeMinimum, RangeMaximum = gage.RangeMaximum, Resolution = gage.Resolution,
                ClonedFromGageUuid = gage.ClonedFromGageUuid,
                TestPoints = requirements,
                Procedures = gageProcedures,
                CustomFields = gageCustomFields,
                ScheduleMeaning = schedule?.Meaning ?? ScheduleMeaning.NoSchedule,
                IntervalValue = schedule?.IntervalValue, IntervalUnit = schedule?.IntervalUnit,
                CalendarAnchorDate = schedule?.CalendarAnchorDate,
                PausedOn = schedule?.PausedOn, PauseKind = schedule?.PauseKind,
                PauseAfterPass = schedule?.PauseAfterPass == true,
                HasLegacyScheduleRules = schedule is not null && ScheduleDates.HasLegacyRules(schedule),
                LastCalibrationDate = determination?.LastCalibrationDate ?? (isCurrent ? latestCalibration?.PerformedOn : null),
                NextDueDate = autoExpectedDue, SkipDirection = EffectiveSkipDirection(schedule, skipCalendars),
                CalendarRevisionId = schedule?.SkipCalendarRevisionId, CalendarEntityId = calendarEntityId, CalendarName = calendarName,
                CalendarDirectionOverride = schedule?.SkipDirection,
                ProjectedDueDates = ProjectDueDates(autoExpectedDue, schedule, skipCalendars, skipDates),
                LastCalibratedBy = latestCalibration is not null ? RevisionDisplay(latestCalibration.TechnicianPersonRevisionId, people) ?? RevisionDisplay(latestCalibration.ProviderOrganizationRevisionId, organizations) : null,
                LastCalibrationRecorder = latestCalibrationAction?.ActorDisplayName,
                IntervalDeterminationKind = determination?.DeterminationKind,
                OfferedIntervalValue = determination?.OfferedIntervalValue, OfferedIntervalUnit = determination?.OfferedIntervalUnit,
                IntervalCitation = determination?.Citation, IntervalCitationUri = determination?.CitationUri,
                Photo = photo, RecordedAtUtc = action.OccurredAtUtc, ActorDisplayName = action.ActorDisplayName,
                ActorWindowsSid = action.ActorWindowsSid, RevisionReason = action.Reason
            };
        }
        // Unlike calibrationDueByGage at 129, this map only covers calibrations on the revisions
        // in revisionIds.
        var allCalibrations = ReadCalibrationHistory(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var completedCalibrationDue = allCalibrations.Where(row => row.State == CalibrationState.Completed && !VerificationChecks.IsCheck(row.WorkType) && row.DueDateAtCompletion is not null && allGageRevisionToUuid.ContainsKey(row.GageRevisionId))
            .GroupBy(row => allGageRevisionToUuid[row.GageRevisionId])
            .ToDictionary(group => group.Key, group => group.Max(row => row.DueDateAtCompletion!.Value));
        // RevisionUpdateAllowed needs a completed, non-check calibration with a due date on one of
        // the revisionIds, and a current revision whose CreationReason is not "automatic".
        // TryGetValue is evaluated first, so latestDue is always assigned. When no calibration is
        // found, RevisionUpdateDueDate is the default DateOnly value.
        return new StoreGageProfile(Version(current), [.. allGages.Select(Version)])
        { RevisionUpdateAllowed = completedCalibrationDue.TryGetValue(gageUuid, out var latestDue) && current.CreationReason != "automatic", RevisionUpdateDueDate = latestDue };
    }

    /// <summary>
    /// Carries only the unretired current procedure and custom values whose definition and allowed
    /// item both exist and are unretired. Free values with no allowed item are left out.
    /// </summary>
    public static StoreTransferSnapshot LoadTransferSnapshot(string databasePath, Guid gageUuid)
    {
        using var connection = OpenReadOnly(databasePath);
        var current = ReadGages(connection).FirstOrDefault(row => row.GageUuid == gageUuid)
            ?? throw new InvalidOperationException("The selected Gage record no longer exists.");
        var snapshot = new StoreTransferSnapshot
        {
            Gage = current,
            TestPointTemplate = current.TemplateRevisionId is null ? null : ReadTestPointRecords(connection, current.TemplateRevisionId),
            Procedures = current
                .ProcedureRevisionId is { } procedureId &&
                    ReadProcedures(connection).SingleOrDefault(row => row.RevisionId == procedureId) is
                        { RetiredDate: null } procedure
                    ? [new GageProcedureLink(procedure.ProcedureIdentity, procedure.RevisionCode, procedure.Title,
                        procedure.RevisionId, "current", procedure.MediaType, ReadProcedureText(connection, procedure),
                        ReadProcedureSourceNote(connection, procedure))]
                    : [],
            CustomFields = ReadCustomFieldValues(connection)
                .Where(row => row.TargetRevisionId == current.RevisionId)
                .Select(value => ReadCustomFieldDefinitions(connection)
                    .FirstOrDefault(row => row.RevisionId == value.DefinitionRevisionId) is { RetiredDate: null } definition
                    && ReadCustomFieldAllowedItems(connection)
                        .FirstOrDefault(row => row.RevisionId == value.AllowedItemRevisionId) is { RetiredDate: null } allowedItem
                    ? new GageCustomFieldRecord(definition.Name, definition.FieldType, definition.Unit, allowedItem.DisplayName)
                    : null)
                .OfType<GageCustomFieldRecord>()
                .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray()
        };
        return snapshot;
    }

    public static StoreGageRecordPackage LoadGageRecordPackage(string databasePath, string humanGageId)
    {
        using var connection = OpenReadOnly(databasePath);
        var profile = LoadGageProfile(databasePath, humanGageId);
        var uuid = profile.Current.GageUuid;
        var gageRevisions = ReadGages(connection).Where(row => row.GageUuid == uuid).ToArray();
        // Single requires exactly one root revision, one with no SupersedesRevisionId, for this
        // gage.
        var initialRevisionId = gageRevisions.Where(row => row.SupersedesRevisionId is null)
            .Select(row => row.RevisionId).Single();
        // Unlike the profile, the package covers every revision of the gage, not only the
        // unsuperseded ones.
        var revisionIds = gageRevisions.Select(row => row.RevisionId).ToHashSet(StringComparer.Ordinal);
        var postedDue = ReadDueDates(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var gageRevisionToUuid = gageRevisions.ToDictionary(row => row.RevisionId, row => row.GageUuid,
            StringComparer.Ordinal);
        var history = ReadCalibrationHistory(connection)
            .Where(row => revisionIds.Contains(row.GageRevisionId)).ToArray();
        var attribution = ReadCalibrationAttribution(connection);
        var links = ReadAttachmentLinks(connection).Where(row => revisionIds.Contains(row.TargetRevisionId)).ToArray();
        var attachmentIds = links.Select(row => row.AttachmentRevisionId).ToHashSet(StringComparer.Ordinal);
        var attachments = ReadAttachmentRevisions(connection).Where(row => attachmentIds.Contains(row.RevisionId))
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // Picks the first certificate link whose attachment was loaded. When none exists, the list
        // still holds one null entry. The zero counts and empty lists are fixed for every row.
        CalibrationRecordRow[] CalibrationRows(VerificationDirection direction)
            => history.Where(row => IsCalibrationEntryForPackage(row, direction)).Select(row =>
            {
                var certificateLink = links.FirstOrDefault(link =>
                    StringComparer.Ordinal.Equals(link.TargetRevisionId, row.RevisionId) &&
                    StringComparer.Ordinal.Equals(link.Purpose, "calibration_certificate") &&
                    attachments.ContainsKey(link.AttachmentRevisionId));
                var certificate = certificateLink is null ? null
                    : attachments.TryGetValue(certificateLink.AttachmentRevisionId, out var attachment)
                        ? ReadAttachment(connection, attachment, includeContent: true, includeText: true) : null;
                var metadata = ReadStandardsGuide(connection, row);
                // The indexer throws when a calibration revision has no attribution row.
                var action = attribution[row.RevisionId];
                return new CalibrationRecordRow(row.RevisionId, gageRevisionToUuid[row.GageRevisionId],
                    row.State, row.PerformedOn, row.DueDateAtCompletion, row.ProviderOrganizationRevisionId,
                    row.TechnicianPersonRevisionId, row.CalibratorPersonRevisionId, row.CompanyCertificateNumber,
                    row.Notes, 0, 0, 0, 0, [], [], [certificate], AsFound: metadata.AsFound, AsLeft: metadata.AsLeft,
                    StandardsGuide: metadata.Guide, StandardsGuideModel: metadata.Model,
                    StandardsGuideVersion: metadata.Version, StandardsGuideDate: metadata.Date,
                    StandardsGuideOrganizationRevisionId: metadata.OrganizationRevisionId,
                    StandardsGuideContactRevisionId: metadata.ContactRevisionId,
                    WorkType: row.WorkType, WorkingGageReading: row.WorkingGageReading,
                    ExpectedWorkingGageReading: row.ExpectedWorkingGageReading,
                    QuantityOutput: row.QuantityOutput,
                    ExpectedQuantityOutput: row.ExpectedQuantityOutput,
                    WorkingGageTolerance: row.WorkingGageTolerance,
                    QuantityOutputTolerance: row.QuantityOutputTolerance,
                    DateRecordedAtUtc: action.OccurredAtUtc);
            }).OrderBy(row => row.PerformedOn).ThenBy(row => row.RevisionId, StringComparer.Ordinal).ToArray();
        // A row can land in both lists: the ":0:0" revision matches either direction at 476.
        var calibrations = CalibrationRows(VerificationDirection.AsFound);
        var checks = CalibrationRows(VerificationDirection.AfterUse);
        // Uses the earliest observation time for this gage, or the current revision's time when
        // there are none.
        var recordedAtUtc = ReadGageRecordObservations(connection).Where(row =>
            StringComparer.Ordinal.Equals(row.GageUuid.ToString(), profile.Current.GageUuid.ToString()))
            .Select(row => row.RecordedAtUtc).DefaultIfEmpty(profile.Current.RecordedAtUtc).Min();
        // Every revision maps to the same UUID, so more than one posted due row for the gage
        // throws here.
        var dueDateExpectations = postedDue
            .Where(row => gageRevisionToUuid.ContainsKey(row.GageRevisionId))
            .ToDictionary(row => gageRevisionToUuid[row.GageRevisionId], row => row.LocalDueDate);
        // In the status, assignment, schedule and calendar rows, the revision-id fields are
        // replaced with names or entity references. A missing old status gives null. A missing new
        // status or source calendar throws through Single.
        return new StoreGageRecordPackage(recordedAtUtc, StoreReader.SchemaVersion,
            profile.Current.ActorDisplayName, profile.Current.ActorWindowsSid, profile.Current,
            profile.Current.TestPoints, calibrations, checks, [], dueDateExpectations,
            profile.Current.Procedures, profile.Current.CustomFields,
            StatusEvents: ReadStatusEvents(connection).Where(row =>
                revisionIds.Contains(row.GageRevisionId)).Select(row => row with
                {
                    OldStatusDefinitionRevisionId = ReadStatusDefinitions(connection)
                        .SingleOrDefault(definition =>
                            StringComparer.Ordinal.Equals(definition.RevisionId, row.OldStatusDefinitionRevisionId))?.Name,
                    NewStatusDefinitionRevisionId = ReadStatusDefinitions(connection).Single(definition =>
                        StringComparer.Ordinal.Equals(definition.RevisionId, row.NewStatusDefinitionRevisionId)).Name
                }).OrderBy(row => row.EffectiveOn).ThenBy(row => row.EventId).ToArray(),
            Assignments: ReadAssignments(connection).Where(row =>
                revisionIds.Contains(row.GageRevisionId)).Select(row => row with
                {
                    FromPersonRevisionId = ReadPeople(connection).SingleOrDefault(person =>
                        StringComparer.Ordinal.Equals(person.RevisionId, row.FromPersonRevisionId))?.EntityReference,
                    FromOrganizationRevisionId = ReadOrganizations(connection).SingleOrDefault(organization =>
                        StringComparer.Ordinal.Equals(organization.RevisionId, row.FromOrganizationRevisionId))?.EntityReference,
                    FromPlaceRevisionId = ReadPlaces(connection).SingleOrDefault(place =>
                        StringComparer.Ordinal.Equals(place.RevisionId, row.FromPlaceRevisionId))?.EntityReference,
                    ToPersonRevisionId = ReadPeople(connection).SingleOrDefault(person =>
                        StringComparer.Ordinal.Equals(person.RevisionId, row.ToPersonRevisionId))?.EntityReference,
                    ToOrganizationRevisionId = ReadOrganizations(connection).SingleOrDefault(organization =>
                        StringComparer.Ordinal.Equals(organization.RevisionId, row.ToOrganizationRevisionId))?.EntityReference,
                    ToPlaceRevisionId = ReadPlaces(connection).SingleOrDefault(place =>
                        StringComparer.Ordinal.Equals(place.RevisionId, row.ToPlaceRevisionId))?.EntityReference,
                    CustodialSiteRevisionId = ReadPlaces(connection).SingleOrDefault(place =>
                        StringComparer.Ordinal.Equals(place.RevisionId, row.CustodialSiteRevisionId))?.EntityReference,
                    Gage = null, ToCustodyAccepted = null,
                    FromCustodySource = row.FromOrganizationRevisionId is null ? null
                        : ReadOrganizations(connection).SingleOrDefault(organization =>
                            StringComparer.Ordinal.Equals(organization.RevisionId, row.FromOrganizationRevisionId))?.EntityReference,
                    FromLocationSource = row.FromPlaceRevisionId is null ? null
                        : ReadPlaces(connection).SingleOrDefault(place =>
                            StringComparer.Ordinal.Equals(place.RevisionId, row.FromPlaceRevisionId))?.EntityReference,
                    FromOwnerSource = row.FromPersonRevisionId is not null ? ReadPeople(connection)
                            .SingleOrDefault(person => StringComparer.Ordinal.Equals(
                                person.RevisionId, row.FromPersonRevisionId))?.EntityReference
                        : row.FromOrganizationRevisionId is null ? null : ReadOrganizations(connection)
                            .SingleOrDefault(organization => StringComparer.Ordinal.Equals(
                                organization.RevisionId, row.FromOrganizationRevisionId))?.EntityReference,
                    ToCustodySource = row.ToOrganizationRevisionId is null ? null
                        : ReadOrganizations(connection).SingleOrDefault(organization =>
                            StringComparer.Ordinal.Equals(organization.RevisionId, row.ToOrganizationRevisionId))?.EntityReference,
                    ToLocationSource = row.ToPlaceRevisionId is null ? null
                        : ReadPlaces(connection).SingleOrDefault(place =>
                            StringComparer.Ordinal.Equals(place.RevisionId, row.ToPlaceRevisionId))?.EntityReference,
                    ToOwnerSource = row.ToPersonRevisionId is not null ? ReadPeople(connection)
                            .SingleOrDefault(person => StringComparer.Ordinal.Equals(
                                person.RevisionId, row.ToPersonRevisionId))?.EntityReference
                        : row.ToOrganizationRevisionId is null ? null : ReadOrganizations(connection)
                            .SingleOrDefault(organization => StringComparer.Ordinal.Equals(
                                organization.RevisionId, row.ToOrganizationRevisionId))?.EntityReference,
                }).OrderBy(row => row.EffectiveOn).ThenBy(row => row.AssignmentRevisionId, StringComparer.Ordinal).ToArray(),
            Schedules: ReadSchedules(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).Select(row => row with
            {
                SkipCalendarRevisionId = ReadSkipCalendars(connection).SingleOrDefault(calendar =>
                    StringComparer.Ordinal.Equals(calendar.RevisionId, row.SkipCalendarRevisionId))?.EntityReference
            }).OrderBy(row => row.GageRevisionId, StringComparer.Ordinal).ToArray(),
            SkipCalendars: ReadSkipCalendars(connection).Select(row => row with
            {
                SourceCalendarRevisionId = row.SourceCalendarRevisionId is null ? null
                    : ReadSkipCalendars(connection).Single(candidate => StringComparer.Ordinal.Equals(
                        candidate.RevisionId, row.SourceCalendarRevisionId)).EntityReference
            }).OrderBy(row => row.RevisionId, StringComparer.Ordinal).ToArray(),
            SkipCalendarDates: ReadSkipCalendarDates(connection),
            Details: ReadDetails(connection).Where(row => revisionIds.Contains(row.GageRevisionId)).OrderBy(row => row.GageRevisionId, StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Standard due dates here come from RecalibrationDueDate, not from the posted/calibration
    /// fallback the profile uses at 134.
    /// </summary>
    private static StoreTransferRecord[] ReadTestPointRecords(SqliteConnection connection, string templateRevisionId)
    {
        var gages = CurrentGagesByUuid(connection);
        return [.. ReadTestPoints(connection).Where(row => row.TemplateRevisionId == templateRevisionId)
            .OrderBy(row => row.DisplayOrder).ThenBy(row => row.Ordinal, StringComparer.Ordinal)
            .Select(row => new StoreTransferRecord
            {
                RevisionId = row.RevisionId, Name = row.Name, Kind = row.Kind,
                Unit = row.Unit, DecimalPrecision = row.DecimalPrecision,
                Nominal = row.Nominal, Minimum = row.Minimum,
                Maximum = row.Maximum, LowerTolerance = row.LowerTolerance,
                UpperTolerance = row.UpperTolerance, ToleranceKind = row.ToleranceKind,
                Comments = row.Comments,
                Standards = [.. ReadTestPointRequiredStandards(connection)
                    .Where(link => link.TestPointRevisionId == row.RevisionId)
                    .Where(link => gages.ContainsKey(link.StandardGageUuid))
                    .Select(link =>
                    {
                        var standard = gages[link.StandardGageUuid];
                        return new GageTestPointStandardRecord(
                            standard.GageUuid, standard.HumanGageId, standard.SerialNumber,
                            standard.RecalibrationDueDate, standard.TraceabilityIdentifier,
                            link.RequirementNote);
                    })
                    .OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase)]
            })];
    }

    private static Dictionary<Guid, GageRevision> CurrentGagesByUuid(SqliteConnection connection)
    {
        var gages = ReadGages(connection).ToArray();
        var superseded = gages.Select(row => row.SupersedesRevisionId).OfType<string>().ToHashSet(StringComparer.Ordinal);
        return gages.Where(row => !superseded.Contains(row.RevisionId)).ToDictionary(row => row.GageUuid);
    }

    /// <summary>
    /// A revision counts for both directions when its id equals the gage revision id cut at its
    /// last ':' with ":0:0" appended; for example "X:5" gives "X:0:0". A gage revision id with no
    /// ':' makes the range start at -1, which throws. Because &amp;&amp; binds tighter than ||, a
    /// row with neither AsFound nor AsLeft set counts only for AsFound, and only when WorkType is
    /// Setting if SettingValue is present, or Calibration if it is not.
    /// </summary>
    private static bool IsCalibrationEntryForPackage(CalibrationRevision row, VerificationDirection direction)
        => StringComparer.Ordinal.Equals(row.RevisionId,
            row.GageRevisionId[..row.GageRevisionId.LastIndexOf(':')] + ":0:0") ||
           direction == VerificationDirection.AsFound && row.AsFound is true
           || direction == VerificationDirection.AfterUse && row.AsLeft is true
           || direction == VerificationDirection.AsFound && row.AsFound is null
              && row.AsLeft is null
              && row.WorkType == (row.SettingValue is not null
                  ? WorkTypeIdentifiers.Setting : WorkTypeIdentifiers.Calibration);

    /// <summary>
    /// The schema version is read only for store generation "2". Any other generation gives null.
    /// </summary>
    private static int? CurrentSchema(SqliteConnection connection) => connection.ExecuteScalar(@"SELECT value FROM gage_store_meta WHERE key = 'store_generation_id'") is "2" ? connection.QuerySingle<int>("gage_store_meta", "value", "key", "schema_version") : null;

    /// <summary>
    /// A three-part value whose last part is an integer is split into revision and kind; for
    /// example "p:7:1" gives revision "p:7" and kind 1. Any other value is used whole as the
    /// revision, and its kind is inferred. A null value returns "" for either role.
    /// </summary>
    private static string ReadText(string attachedTargetPath, string? col, string role)
    {
        if (col is null) return "";
        var parts = col.Split(':');
        int kind;
        string rev;
        if (parts.Length == 3 && int.TryParse(parts[2], out kind))
            rev = parts[0] + ":" + parts[1];
        else { rev = col; kind = InferKind(attachedTargetPath, rev); }
        LocatedTextBody located = StoreTextBodyPipeline.ReadLocated(StoreReader.DatabasePath(attachedTargetPath), rev, kind);
        string text = located.Text;
        string? sourcePath = located.SourcePath;
        // Only the role "source path" returns the path, and it returns "" when there is none.
        // Every other role returns the text.
        return role == "source path" ? (sourcePath ?? "") : text;
    }

    /// <summary>
    /// Checks procedure revisions before attachment revisions. Kind is 1 for a procedure, 2 for an
    /// attachment and 0 for neither.
    /// </summary>
    private static int InferKind(string attachedTargetPath, string rev) { using var connection = OpenReadOnly(attachedTargetPath); if (connection.QuerySingle("procedure_revisions", "revision_id", "revision_id", rev) is not null) return 1; if (connection.QuerySingle("attachment_revisions", "revision_id", "revision_id", rev) is not null) return 2; return 0; }

    /// <summary>
    /// LINQ OrderBy is stable, so the SQL ORDER BY only decides the order of ids that differ by
    /// case alone.
    /// </summary>
    private static GageRecordSummary[] ReadSummaries(SqliteConnection connection)
    {
        return connection.Query("SELECT gage_uuid, human_gage_id, description, notes FROM gage_current ORDER BY human_gage_id", GageRecordSummary.FromRow).OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<GageTermOption> ReadTerms(SqliteConnection connection, string table, string tombstoneKey, Func<RegisterRow, string?> name)
    {
        return SortTerms(ReferenceTerms(connection, table, tombstoneKey, name));
    }

    public static IReadOnlyList<GageCustomFieldDefinitionOption> ReadCustomFieldDefinitionOptions(StoreTransaction transaction, bool includeRetired = false)
        => ReadCustomFieldDefinitionOptions(StoreCatalogReaders.CommandConnection(transaction), includeRetired);

    /// <summary>
    /// Retired definitions and retired allowed items are both hidden unless includeRetired is set.
    /// A retired item under an active definition is therefore hidden too.
    /// </summary>
    public static IReadOnlyList<GageCustomFieldDefinitionOption> ReadCustomFieldDefinitionOptions(SqliteConnection connection, bool includeRetired = false)
    {
        var customAllowed = ReadCustomFieldAllowedItems(connection);
        return [.. ReadCustomFieldDefinitions(connection).Where(row => includeRetired || !row.IsRetired)
            .Select(row => new GageCustomFieldDefinitionOption(row.RevisionId, row.Name, row.FieldType, row.Unit,
                [.. customAllowed.Where(item => StringComparer.Ordinal.Equals(item.DefinitionRevisionId, row.RevisionId) && (includeRetired || !item.IsRetired))
                    .OrderBy(item => item.DisplayOrder)
                    .Select(item => new GageCustomFieldAllowedItem(item.RevisionId, item.DisplayName))])).OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.RevisionId, StringComparer.Ordinal)];
    }

    /// <summary>
    /// One entry per procedure identity: the latest EffectiveDate, with ties going to the lowest
    /// RevisionCode. The result is then sorted by RevisionCode.
    /// </summary>
    public static StoreProcedureIndex LoadProcedureIndex(string databasePath, bool includeRetired = false)
    {
        using var connection = OpenReadOnly(databasePath);
        return new StoreProcedureIndex([.. ReadProcedures(connection).Where(row => includeRetired || row.RetiredDate is null)
            .GroupBy(row => row.ProcedureIdentity, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(row => row.EffectiveDate)
                .ThenBy(row => row.RevisionCode, StringComparer.Ordinal).First())
            .OrderBy(row => row.RevisionCode, StringComparer.Ordinal)
            .Select(row => new GageProcedureOption(row.RevisionId,
                row.ProcedureIdentity, row.RevisionCode, row.Title, row.MediaType,
                ReadProcedureText(connection, row)))]);
    }

    public static StoreProcedureRevisionGroups LoadProcedureRevisionGroups(string databasePath, bool includeRetired = false)
    {
        using var connection = OpenReadOnly(databasePath);
        var visible = ReadProcedures(connection).Where(row => includeRetired || row.RetiredDate is null).ToArray();
        var revisions = visible.ToLookup(row => row.ProcedureIdentity, StringComparer.Ordinal);
        return new StoreProcedureRevisionGroups([.. visible
            .GroupBy(row => row.ProcedureIdentity, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(row => row.EffectiveDate)
                .ThenBy(row => row.RevisionCode, StringComparer.Ordinal).First())
            .OrderBy(row => row.RevisionCode, StringComparer.Ordinal)
            .Select(row => new StoreProcedureRevisionGroup(row.ProcedureIdentity, row.RevisionCode, row.Title, row.RetiredDate, revisions[row.ProcedureIdentity]
                .OrderByDescending(row => row.EffectiveDate)
                .ThenByDescending(row => row.RevisionCode, StringComparer.Ordinal)
                .Select(row => new GageProcedureOption(row.RevisionId,
                    row.ProcedureIdentity, row.RevisionCode, row.Title, row.MediaType,
                    ReadProcedureText(connection, row), row.RetiredDate, true)).ToArray()))]);
    }

    /// <summary>
    /// Uses the same grouping as LoadProcedureRevisionGroups. It differs only in the last
    /// GageProcedureOption argument, which is false here.
    /// </summary>
    public static StoreProcedureRevisionGroups LoadProcedureRevisionGroupsMetadata(string databasePath, bool includeRetired = false)
    {
        using var connection = OpenReadOnly(databasePath);
        var visible = ReadProcedures(connection).Where(row => includeRetired || row.RetiredDate is null).ToArray();
        var revisions = visible.ToLookup(row => row.ProcedureIdentity, StringComparer.Ordinal);
        return new StoreProcedureRevisionGroups([.. visible.GroupBy(row => row.ProcedureIdentity, StringComparer.Ordinal)
            .Select(group => group.OrderByDescending(row => row.EffectiveDate)
                .ThenBy(row => row.RevisionCode, StringComparer.Ordinal).First())
            .OrderBy(row => row.RevisionCode, StringComparer.Ordinal)
            .Select(row => new StoreProcedureRevisionGroup(row.ProcedureIdentity, row.RevisionCode, row.Title, row.RetiredDate, revisions[row.ProcedureIdentity]
                .OrderByDescending(row => row.EffectiveDate)
                .ThenByDescending(row => row.RevisionCode, StringComparer.Ordinal)
                .Select(row => new GageProcedureOption(row.RevisionId,
                    row.ProcedureIdentity, row.RevisionCode, row.Title, row.MediaType,
                    ReadProcedureText(connection, row), row.RetiredDate, false)).ToArray()))]);
    }

    /// <summary>
    /// Single throws when the revision id is not found.
    /// </summary>
    public static (string Text, DateOnly EffectiveDate, string? SourceNote) ReadProcedureContent(string attachedTargetPath, string revisionId)
    {
        using var connection = OpenReadOnly(attachedTargetPath);
        var procedure = ReadProcedures(connection).Single(row => row.RevisionId == revisionId);
        return (ReadProcedureText(connection, procedure), procedure.EffectiveDate, ReadProcedureSourceNote(connection, procedure));
    }

    public static string? ReadProcedureSourceNote(StoreTransaction transaction, string revisionId)
        => ReadProcedureSourceNote(StoreCatalogReaders.CommandConnection(transaction), revisionId);

    public static string? ReadProcedureSourceNote(SqliteConnection connection, string revisionId)
    {
        var procedure = ReadProcedures(connection).Single(row => row.RevisionId == revisionId);
        return ReadProcedureSourceNote(connection, procedure);
    }

    public static string? ReadNoteContent(StoreTransaction transaction, string revisionId)
        => NoteCatalogProbe.ReadContent(StoreCatalogReaders.CommandConnection(transaction), revisionId);

    public static IReadOnlyList<StoreNoteFacetCount> ReadNoteFacetCounts(StoreTransaction transaction)
        => NoteCatalogProbe.ReadFacetCounts(StoreCatalogReaders.CommandConnection(transaction));

    /// <summary>
    /// Returns "" when there is no content reference or no text is stored for it. The source note
    /// at 632 returns null instead.
    /// </summary>
    private static string ReadProcedureText(SqliteConnection connection, ProcedureRevision row)
        => row.ContentRef is not null ? ReadContentTexts(connection, [row.ContentRef]).GetValueOrDefault(row.ContentRef, "") : "";

    private static string ReadProcedureText(StoreTransaction transaction, ProcedureRevision row)
        => ReadProcedureText(StoreCatalogReaders.CommandConnection(transaction), row);

    private static string? ReadProcedureSourceNote(SqliteConnection connection, ProcedureRevision row)
        => row.SourceNoteRef is not null ? ReadContentTexts(connection, [row.SourceNoteRef]).GetValueOrDefault(row.SourceNoteRef) : null;

    private static string? ReadProcedureSourceNote(StoreTransaction transaction, ProcedureRevision row)
        => ReadProcedureSourceNote(StoreCatalogReaders.CommandConnection(transaction), row);

    private static string? UnitRevision(string? unit, Dictionary<string, PickListItemRevision> pickListItems, SqliteConnection connection)
    {
        if (unit is null) return null;
        // First throws when no units pick list exists. LIMIT 1 means only one such list is ever
        // consulted.
        var unitPickList = connection.Query("SELECT revision_id FROM pick_lists WHERE system_key = 'units' LIMIT 1", reader => reader.GetString(0)).First();
        return pickListItems.Values.Single(row => row.PickListRevisionId == unitPickList && row.Code == unit).RevisionId;
    }
    private static StoreAction[] ReadStatusHistory(SqliteConnection connection, Guid gageUuid, bool includeReferenceId = false)
    {
        var actions = ReadAttribution(connection);
        var definitions = ReadStatusDefinitions(connection);
        var events = ReadStatusEvents(connection)
            .Where(row => ReadGages(connection).Single(g => g.RevisionId == row.GageRevisionId)
                .GageUuid == gageUuid)
            .OrderBy(row => row.EffectiveOn).ThenBy(row => row.RecordedAtUtc)
            .ToArray();
        // A gage with no status events gets a single "New Record" entry dated from ResolvedDate.
        // An unknown gage with no events reaches events[0] at 657 and throws.
        if (events.Length == 0 && ReadGages(connection).Any(row => row.GageUuid == gageUuid))
            return [new StoreAction(gageUuid.ToString(), "status", null, "New Record",
                ReadGages(connection).Single(row => row.GageUuid == gageUuid)
                    .ResolvedDate.ToString("O"), "Store catalogued by", "System", null, null, "", null, "gage_store_version", null, null, null, null, null, null, null, ReadGages(connection).Single(row => row.GageUuid == gageUuid).CreationReason)];
        // The leading "New Record" entry appears only when the first event's old status is a known
        // definition.
        var initial = definitions.SingleOrDefault(row => row.RevisionId == events[0].OldStatusDefinitionRevisionId);
        return [.. (initial is null ? [] : new[] { new StoreAction(gageUuid.ToString(), "status",
                null, "New Record", events[0].EffectiveOn.ToString("O"),
                actions[ReadGages(connection).Single(g => g.RevisionId == events[0].GageRevisionId)
                    .RevisionId].ActorDisplayName,
                actions[ReadGages(connection).Single(g => g.RevisionId == events[0].GageRevisionId)
                    .RevisionId].ActorDisplayName,
                null, null, "", null, "old_status_revision", null, null, null, null, null, null, null, null, actions[ReadGages(connection).Single(g => g.RevisionId == events[0].GageRevisionId).RevisionId].Reason) })
            .Concat(events.Select(row =>
            {
                var action = actions[ReadGages(connection).Single(g => g.RevisionId == row.GageRevisionId)
                    .RevisionId];
                var previous = definitions.SingleOrDefault(item => item.RevisionId == row.OldStatusDefinitionRevisionId)?.Name;
                // Single throws when an event names an unknown new status. An unknown old status
                // yields the "Changed to" wording.
                var next = definitions.Single(item => item.RevisionId == row.NewStatusDefinitionRevisionId).Name;
                return new StoreAction(gageUuid.ToString(), "status", row.EventId,
                    previous is null ? $"Changed to {next}" : $"{previous} -> {next}",
                    row.EffectiveOn.ToString("O"), action.ActorDisplayName, action.ActorDisplayName,
                    null, null, "", null, "new_status_revision", null, null, null, null, null, null, null, null, action.Reason);
            }))];
    }

    private static StoreAction[] ReadAssignmentHistory(SqliteConnection connection, Guid gageUuid, bool includeReferenceId = false)
    {
        var actions = ReadAttribution(connection);
        var people = ReadPeople(connection).ToDictionary(row => row.RevisionId);
        var organizations = ReadOrganizations(connection).ToDictionary(row => row.RevisionId);
        var places = ReadPlaces(connection).ToDictionary(row => row.RevisionId);
        var gages = ReadGages(connection).ToDictionary(row => row.RevisionId);
        // The indexer throws when an assignment names a gage revision that ReadGages does not
        // return.
        var events = ReadAssignments(connection)
            .Where(row => gages[row.GageRevisionId].GageUuid == gageUuid)
            .OrderBy(row => row.EffectiveOn).ThenBy(row => row.RecordedAtUtc)
            .ToArray();
        if (events.Length == 0 && gages.Values.Any(row => row.GageUuid == gageUuid))
            return [new StoreAction(gageUuid.ToString(), "place", null, "New Record",
                gages.Values.Single(row => row.GageUuid == gageUuid).ResolvedDate.ToString("O"),
                "Store catalogued by", "System", null, null, "", null, "gage_store_version", null,
                null, null, null, null, null, null, null,
                gages.Values.Single(row => row.GageUuid == gageUuid).CreationReason)];
        return [.. events.Select(row =>
        {
            var action = actions[gages[row.GageRevisionId].RevisionId];
            // Each side is labelled by person, then organization, then place, then "Not assigned".
            return new StoreAction(gageUuid.ToString(), "place", row.AssignmentRevisionId,
                $"{RevisionDisplay(row.FromPersonRevisionId, people) ?? RevisionDisplay(row.FromOrganizationRevisionId, organizations) ?? RevisionDisplay(row.FromPlaceRevisionId, places) ?? "Not assigned"} -> {RevisionDisplay(row.ToPersonRevisionId, people) ?? RevisionDisplay(row.ToOrganizationRevisionId, organizations) ?? RevisionDisplay(row.ToPlaceRevisionId, places) ?? "Not assigned"}",
                row.EffectiveOn.ToString("O"), action.ActorDisplayName, action.ActorDisplayName,
                null, null, "", null, includeReferenceId ? "assignment_revision" : null,
                includeReferenceId ? row.AssignmentRevisionId : null, null, null, null, null, null,
                null, null, action.Reason);
        })];
    }

    private static string? OwnerDisplay(GageRevision source, Dictionary<string, PersonRevision> people, Dictionary<string, OrganizationRevision> organizations)
        => RevisionDisplay(source.OwnerPersonRevisionId, people) ?? RevisionDisplay(source.OwnerOrganizationRevisionId, organizations);
    /// <summary>
    /// A place falls back to Name when DisplayName is null. Unknown row types label as "" before
    /// ToDisplay.
    /// </summary>
    private static string Label(RegisterRow row) => (row switch { PersonRevision v => DisplayName(v), OrganizationRevision v => v.DisplayName, PlaceRevision v => v.DisplayName ?? v.Name, _ => "" }).ToDisplay(row.EntityReference ?? "");

    public static System.Collections.Generic.IReadOnlyList<StorePickListCategory> LoadPickListOptions(string databasePath)
    {
        using var connection = OpenReadOnly(databasePath);
        if (CurrentRevisionIds(connection) is null) return [];
        var reservedLabels = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["statuses"] = "Status", ["individuals"] = "Person", ["locations"] = "Location",
            ["models"] = "Model", ["third_party_providers"] = "Related organization", ["gage_types"] = "Gage type",
            ["units"] = "Unit"
        };
        var items = ReadPickListItems(connection);
        var current = connection.Query("SELECT revision_id FROM pick_lists WHERE revision_id IN (SELECT target_revision_id FROM current_pick_list_heads)",
            reader => reader.GetString(0)).Order(System.StringComparer.Ordinal).ToArray();
        var predecessors = ReadPickLists(connection).Where(row => row.SupersedesRevisionId != null)
            .ToLookup(row => row.SupersedesRevisionId!, System.StringComparer.Ordinal);
        return [.. items.GroupBy(row => row.PickListRevisionId, System.StringComparer.Ordinal)
            .SelectMany(group =>
            {
                var rows = group.ToArray();
                // Flag state comes from the current row, or from the first row when none is
                // current.
                var state = rows.FirstOrDefault(row => row.IsCurrent) ?? rows.First();
                var visible = rows.Where(row => row.IsCurrent && row.RetiredDate is null).OrderBy(row => row.DisplayOrder).ToArray();
                var superseded = group.Key;
                var newer = new System.Collections.Generic.List<PickListRevision>();
                var frontier = new System.Collections.Generic.Queue<string>([group.Key]);
                // Breadth-first walk from this list over every revision that names it, directly or
                // transitively, in SupersedesRevisionId. The queue only empties if those links
                // form no cycle.
                while (frontier.Count > 0)
                    foreach (var next in predecessors[frontier.Dequeue()])
                    {
                        newer.Add(next);
                        frontier.Enqueue(next.RevisionId);
                    }
                // Prefers the first current, unretired later revision found by the walk. Otherwise
                // it takes the one that is current first, then the one with the latest
                // EffectiveDate. It is null when nothing supersedes the list.
                var supersededByRevisionId = newer.FirstOrDefault(row => row.IsCurrent && row.RetiredDate is null)?.RevisionId
                    ?? newer.OrderByDescending(row => row.IsCurrent ? 1 : 0).ThenByDescending(row => row.EffectiveDate)
                        .Select(row => (PickListRevision?)row).FirstOrDefault()?.RevisionId;
                return rows.Select(row => new StorePickListCategory(
                    row.RevisionId, row.ListKey, reservedLabels.GetValueOrDefault(row.ListKey) ?? VisibleName(row.DisplayName),
                    row.ListKey is "statuses" or "localities" or "departments" or "plants" or "cell_teams", row.Visibility == "system",
                    visible.Select(item => item.RevisionId).Order(StringComparer.Ordinal).SequenceEqual(current, StringComparer.Ordinal),
                    current.Contains(row.PickListRevisionId, StringComparer.Ordinal), state.State, state.EffectiveDate, state.ChangeReason,
                    supersededByRevisionId, RevisionIsSupersededOnCurrentSpine(connection, superseded),
                    visible.Select(item => new StorePickListCode(item.RevisionId, row.ListKey, item.Code, item.DisplayName)).ToArray()));
            }).OrderBy(row => row.SystemManaged ? 2 : row.IsCurrentHead ? 0 : 1).ThenBy(row => row.VisibleName, StringComparer.OrdinalIgnoreCase)];
    }

    public static StorePickListCatalog LoadPickListCatalog(string databasePath)
    {
        using var connection = OpenReadOnly(databasePath);
        if (CurrentRevisionIds(connection) is null) return new([], []);
        var reservedLabels = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["statuses"] = "Status", ["individuals"] = "Person", ["locations"] = "Location",
            ["models"] = "Model", ["third_party_providers"] = "Related organization",
            ["gage_types"] = "Gage type", ["units"] = "Unit"
        };
        var items = ReadPickListItems(connection);
        var currentItems = items.Where(row => row.IsCurrent && row.RetiredDate is null).ToArray();
        var current = connection.Query("SELECT revision_id FROM pick_lists WHERE revision_id IN (SELECT target_revision_id FROM current_pick_list_heads)", reader => reader.GetString(0)).Order(System.StringComparer.Ordinal).ToArray();
        // One category per pick list revision. The code list in the second argument holds every
        // item, retired or not, with an empty list key.
        return new(ReadPickLists(connection).Select(row => {
            var visible = currentItems.Where(item => item.PickListRevisionId == row.RevisionId).OrderBy(item => item.DisplayOrder).ToArray();
            return new StorePickListCategory(row.RevisionId, row.ListKey,
                reservedLabels.GetValueOrDefault(row.ListKey) ?? VisibleName(row.DisplayName), row.ListKey is "statuses" or "localities" or "departments" or "plants" or "cell_teams", row.Visibility == "system",
                visible.Select(item => item.RevisionId).Order(StringComparer.Ordinal).SequenceEqual(current, StringComparer.Ordinal),
                current.Contains(row.RevisionId, StringComparer.Ordinal), row.State, row.EffectiveDate, row.ChangeReason,
                currentItems.Where(item => item.PickListRevisionId == row.RevisionId).Select(item => item.RevisionId).FirstOrDefault(),
                RevisionIsSupersededOnCurrentSpine(connection, row.RevisionId),
                visible.Select(item => new StorePickListCode(item.RevisionId,
                    row.ListKey, item.Code, item.DisplayName)).ToArray());
            }).OrderBy(row => row.SystemManaged ? 2 : row.IsCurrentHead ? 0 : 1).ThenBy(row => row.VisibleName, StringComparer.OrdinalIgnoreCase).ToArray(),
            ReadPickListItems(connection).Select(row => new StorePickListCode(row.RevisionId, "", row.Code, row.DisplayName)).ToList());
    }

    /// <summary>
    /// Throws when store_uuid is missing or is not a GUID.
    /// </summary>
    public static Guid StoreId(StoreTransaction transaction) => Guid.Parse(transaction.QuerySingle("gage_store_meta", "value", "key", "store_uuid")!);
    /// <summary>
    /// The inner join drops restored records whose download is not in active_document_downloads.
    /// Times are parsed with the invariant culture.
    /// </summary>
    public static RestoredDocumentRecord[] ListRestoredDocuments(StoreTransaction transaction) => transaction.Query(@"SELECT r.restored_download_uuid, r.restored_document_revision_id, d.file_name_snapshot, d.attachment_revision_id, r.prompt_id, r.recorded_at_utc FROM restored_document_records r JOIN active_document_downloads d ON d.download_uuid = r.restored_download_uuid ORDER BY r.recorded_at_utc", row => new RestoredDocumentRecord
    {
        RestoredDownloadUuid = Guid.Parse(row.GetString(0)), RestoredDocumentRevisionId = row.GetString(1), FileName = row.GetString(2),
        ExpectedAttachmentRevisionId = row.GetString(3), RestorePromptId = Guid.Parse(row.GetString(4)), RecordedAtUtc = DateTime.Parse(row.GetString(5), System.Globalization.CultureInfo.InvariantCulture)
    });
    public static RestoreRecordPrompt[] ListRestorePrompts(StoreTransaction transaction) => transaction.Query(@"SELECT prompt_id, prompted_at_utc, document_count, resolved_at_utc FROM restore_record_prompts ORDER BY prompted_at_utc", row => new RestoreRecordPrompt
    {
        PromptId = Guid.Parse(row.GetString(0)), PromptedAtUtc = DateTime.Parse(row.GetString(1), System.Globalization.CultureInfo.InvariantCulture), DocumentCount = row.GetInt32(2), ResolvedAtUtc = StoreText.NullableInstant(row.IsDBNull(3) ? null : row.GetString(3))
    });

    public static StoreGageCatalog LoadGageCatalog(string databasePath, bool includeRetired = false)
    {
        using var connection = OpenReadOnly(databasePath);
        var gages = ReadSummaries(connection);
        var customValues = ReadCustomFieldValues(connection);
        var customDefinitions = ReadCustomFieldDefinitions(connection)
            .Where(row => includeRetired || !row.IsRetired)
            .Select(row => new GageCustomFieldDefinitionOption(row.RevisionId, row.Name, row.FieldType, row.Unit))
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.RevisionId, StringComparer.Ordinal)
            .ToArray();
        // Values whose definition was filtered out, such as retired ones without includeRetired,
        // are dropped by the join.
        return new StoreGageCatalog([..gages.Select(row =>
        {
            var values = customValues.Where(value => value.TargetRevisionId == row.RevisionId)
                .Join(customDefinitions, value => value.DefinitionRevisionId, definition => definition.RevisionId,
                    (value, definition) => new GageCustomFieldValue(definition.RevisionId, value.AllowedItemRevisionId))
                .OrderBy(value => value.DefinitionRevisionId, StringComparer.Ordinal)
                .ThenBy(value => value.AllowedItemRevisionId, StringComparer.Ordinal)
                .ToArray();
            return row with { CustomFields = values };
        })], customDefinitions);
    }

    /// <summary>
    /// Every entity_merge record must carry tombstoneKey; a missing value fails when parsed as a
    /// Guid. A row is kept when it is not tombstoned and is either current or its entity has no
    /// head row.
    /// </summary>
    private static GageTermOption[] ReferenceTerms(SqliteConnection connection, string table, string tombstoneKey, Func<RegisterRow, string?> name)
    {
        var tombstones = connection.Query("SELECT json_extract(details_json, '$." + tombstoneKey + "') FROM merge_decision_tombstone_records WHERE tombstone_record_type = 'entity_merge'", reader => Guid.Parse(reader.GetString(0))).ToHashSet();
        var rows = table switch { "people" or "sites" => (IEnumerable<RegisterRow>)ReadPeople(connection), "organizations" or "departments" => ReadOrganizations(connection), _ => ReadPlaces(connection) };
        return [.. rows.Where(row => !tombstones.Contains(row.EntityUuid) && (row.IsCurrent || !connection.ExecuteScalar("SELECT 1 FROM entity_heads WHERE entity_type = @table AND entity_uuid = @id LIMIT 1", ("@table", table), ("@id", row.EntityUuid.ToString())).Equals("1", StringComparison.Ordinal))).Select(row => new GageTermOption(row.RevisionId, name(row) ?? "", row.IsCurrent, row.IsActive))];
    }
}
