/*
 * Projects stored revisions of a measuring instrument into flat GageRecordVersion records, and
 * calibration rows into GageCalibrationHistoryRecord entries. The nested projection holds lookups
 * that are already loaded: status events, assignments, schedules, templates, procedures, custom
 * fields, calibration rows and attribution. It also holds a connection used to read photos,
 * procedure text and restricted-use details. ToVersion runs once per gage revision and matches
 * child rows to that revision by ordinal comparison of revision ids. Whether the revision equals
 * the current one decides which due-date and last-calibration fallbacks apply, and whether photo
 * bytes are requested.
 */
namespace AllaVia.Store;

/// <summary>
/// How the schedule row reads; ToVersion falls back to NoSchedule when the revision has no schedule
/// row.
/// </summary>
public enum ScheduleMeaning { NoSchedule, RecordCurrent, CalendarOverdue }

/// <summary>
/// Content is nullable because ToVersion asks ReadPhoto for bytes only when content is wanted, and
/// for older revisions only when historical photo bytes are also requested.
/// </summary>
public sealed record GagePhotoRecord(string AttachmentRevisionId, byte[]? Content, string MediaType, long ByteCount, string Sha256Hex, string OriginalFilename);

public sealed record RestrictedUseRecord(string RevisionId, string Reason, string ContactInformation, string? Category, DateOnly DocumentedOn);

/// <summary>
/// One reference standard required by a test point, always taken from the standard gage's current
/// revision, so its due date and identifiers reflect today's state rather than the revision being
/// projected.
/// </summary>
public sealed record GageTestPointStandardRecord(
    string StandardGageUuid,
    string? HumanGageId,
    string? SerialNumber,
    DateOnly? CurrentCalibrationDueDate,
    string? TraceabilityIdentifier,
    string? RequirementNote);

/// <summary>
/// A test point copied from the template that the gage revision points to, with the current
/// reference standards it requires.
/// </summary>
public sealed record GageTestPointRecord
{
    public required string RevisionId { get; init; }
    public required string Name { get; init; }
    public string? Kind { get; init; }
    public string? Unit { get; init; }
    public int? DecimalPrecision { get; init; }
    public double? Nominal { get; init; }
    public double? Minimum { get; init; }
    public double? Maximum { get; init; }
    public double? LowerTolerance { get; init; }
    public double? UpperTolerance { get; init; }
    public required string ToleranceKind { get; init; }
    public string? Comments { get; init; }
    /// <summary>
    /// Holds only standards whose gage has a current revision, sorted by HumanGageId ignoring case.
    /// </summary>
    public GageTestPointStandardRecord[] Standards { get; init; } = [];
}

/// <summary>
/// Purpose comes from the link between the gage revision and the procedure, not from the procedure
/// itself. Content is an empty string and SourceNote is null when content was not requested.
/// </summary>
public sealed record GageProcedureRecord(
    string RevisionId,
    string ProcedureIdentity,
    string RevisionCode,
    string Title,
    string? Purpose,
    string MediaType,
    string Content,
    string? SourceNote);

public sealed record GageCustomFieldAllowedItem(string RevisionId, string DisplayName);

/// <summary>
/// Pairs a custom field definition with the value stored for one gage revision. Only the value
/// property matching the field type is expected to be set.
/// </summary>
public sealed record GageCustomFieldRecord
{
    public required string DefinitionRevisionId { get; init; }
    public required string Name { get; init; }
    public required string FieldType { get; init; }
    public string? Unit { get; init; }
    public string? TextValue { get; init; }
    public double? NumberValue { get; init; }
    public DateOnly? DateValue { get; init; }
    public string? ListItemRevisionId { get; init; }
    public bool? BooleanValue { get; init; }
    /// <summary>
    /// Built by CustomFieldDisplay from the stored value, its definition and the full set of list
    /// items, so a value that points at a retired item is still resolved against that item.
    /// </summary>
    public required string DisplayValue { get; init; }
    /// <summary>
    /// Only list items of this definition that are not retired, in DisplayOrder order, for offering
    /// choices.
    /// </summary>
    public GageCustomFieldAllowedItem[] AllowedItems { get; init; } = [];
}

/// <summary>
/// A single calibration event as shown in a gage's history, built by ToCalibrationHistoryRecord.
/// </summary>
public sealed record GageCalibrationHistoryRecord
{
    public required string RevisionId { get; init; }
    public string? State { get; init; }
    public DateOnly? PerformedOn { get; init; }
    public string? PerformedBy { get; init; }
    public string? Provider { get; init; }
    /// <summary>
    /// Falls back to the text "Imported record" when no attribution action exists for the
    /// calibration revision.
    /// </summary>
    public string? RecordedBy { get; init; }
    /// <summary>
    /// Taken from the calibration revision itself, not from the attribution action.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; }
    public string? WorkType { get; init; }
    public string? AsFoundCondition { get; init; }
    public string? Outcome { get; init; }
    public string? CertificateNumber { get; init; }
    public double? ActualHours { get; init; }
    public double? ActualCost { get; init; }
    public string? Findings { get; init; }
}

/// <summary>
/// A complete, self-contained view of one gage revision. Lookup ids are resolved into display
/// names, and each one is kept alongside its revision id so edits can refer back to the stored row.
/// </summary>
public sealed record GageRecordVersion
{
    public required string GageUuid { get; init; }
    public required string RevisionId { get; init; }
    public string? SupersedesRevisionId { get; init; }
    public DateOnly? StatusEffectiveOn { get; init; }
    /// <summary>
    /// True only for the revision whose id equals the current revision's id; several fallbacks in
    /// ToVersion apply only then.
    /// </summary>
    public bool IsCurrent { get; init; }
    public string? HumanGageId { get; init; }
    public string? Description { get; init; }
    public string? Notes { get; init; }
    public string? Status { get; init; }
    public RestrictedUseRecord? RestrictedUse { get; init; }
    public string? StatusRevisionId { get; init; }
    /// <summary>
    /// Defaults to true when the revision has no status, or when its status definition cannot be
    /// found.
    /// </summary>
    public bool StatusParticipatesInDueList { get; init; }
    public string? Kind { get; init; }
    public string? KindRevisionId { get; init; }
    public string? Assignment { get; init; }
    public string? AssignmentRevisionId { get; init; }
    public string? AssignmentTargetType { get; init; }
    public string? Manufacturer { get; init; }
    public string? ManufacturerRevisionId { get; init; }
    public string? Department { get; init; }
    public string? DepartmentRevisionId { get; init; }
    public string? Model { get; init; }
    public string? SerialNumber { get; init; }
    public string? AssetNumber { get; init; }
    public string? TraceabilityIdentifier { get; init; }
    public bool IsReferenceStandard { get; init; }
    public string? StorageLocation { get; init; }
    public string? StorageLocationRevisionId { get; init; }
    public DateOnly? InServiceDate { get; init; }
    public DateOnly? RetirementDate { get; init; }
    public string? Owner { get; init; }
    public string? OwnerRevisionId { get; init; }
    /// <summary>
    /// Either "person" or "organization", matching whichever owner id was used, with person winning
    /// when both are set; null when neither is set.
    /// </summary>
    public string? OwnerTargetType { get; init; }
    public string? OwnershipKind { get; init; }
    public string? Calibrator { get; init; }
    public string? CalibratorRevisionId { get; init; }
    public double? EstimatedCalibrationHours { get; init; }
    public double? EstimatedCalibrationCost { get; init; }
    public string? DrawingNumber { get; init; }
    public DateOnly? DrawingDate { get; init; }
    public string? ChangeLevel { get; init; }
    public DateOnly? PurchaseDate { get; init; }
    public double? PurchaseCost { get; init; }
    public string? Supplier { get; init; }
    public string? SupplierRevisionId { get; init; }
    public int? GracePeriodDays { get; init; }
    public string? MeasurementUnit { get; init; }
    public string? MeasurementUnitRevisionId { get; init; }
    public double? RangeMinimum { get; init; }
    public double? RangeMaximum { get; init; }
    public double? Resolution { get; init; }
    public string? ClonedFromGageUuid { get; init; }
    public GageTestPointRecord[] TestPoints { get; init; } = [];
    public GageProcedureRecord[] Procedures { get; init; } = [];
    public GageCustomFieldRecord[] CustomFields { get; init; } = [];
    public ScheduleMeaning ScheduleMeaning { get; init; }
    public int? IntervalValue { get; init; }
    public string? IntervalUnit { get; init; }
    public DateOnly? CalendarAnchorDate { get; init; }
    public DateOnly? PausedOn { get; init; }
    public string? PauseKind { get; init; }
    public bool PauseAfterPass { get; init; }
    /// <summary>
    /// True when ScheduleDates.HasLegacyRules accepts the schedule row; always false without a
    /// schedule.
    /// </summary>
    public bool HasLegacyScheduleRules { get; init; }
    public DateOnly? LastCalibrationDate { get; init; }
    /// <summary>
    /// Result of the fallback chain in ToVersion, cleared for after-pass pauses and adjusted for
    /// the current revision.
    /// </summary>
    public DateOnly? NextDueDate { get; init; }
    /// <summary>
    /// Resolved by EffectiveSkipDirection from the schedule and its skip calendar;
    /// CalendarDirectionOverride keeps the raw value from the schedule row.
    /// </summary>
    public SkipDirection SkipDirection { get; init; }
    public string? CalendarRevisionId { get; init; }
    public string? CalendarEntityId { get; init; }
    public string? CalendarName { get; init; }
    public SkipDirection? CalendarDirectionOverride { get; init; }
    /// <summary>
    /// Computed from the final NextDueDate together with the schedule, skip calendars and skip
    /// dates.
    /// </summary>
    public DateOnly[] ProjectedDueDates { get; init; } = [];
    public string? LastCalibratedBy { get; init; }
    public string? LastCalibrationRecorder { get; init; }
    public string? IntervalDeterminationKind { get; init; }
    public int? OfferedIntervalValue { get; init; }
    public string? OfferedIntervalUnit { get; init; }
    public string? IntervalCitation { get; init; }
    public string? IntervalCitationUri { get; init; }
    public GagePhotoRecord? Photo { get; init; }
    /// <summary>
    /// From the attribution action of the gage revision, as are ActorDisplayName, ActorWindowsSid
    /// and RevisionReason.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; }
    public string? ActorDisplayName { get; init; }
    public string? ActorWindowsSid { get; init; }
    public string? RevisionReason { get; init; }
    /// <summary>
    /// ToVersion does not set this, so it keeps its empty default.
    /// </summary>
    public GageCalibrationHistoryRecord[] CalibrationHistory { get; init; } = [];
}

public static partial class StoreReader
{
    private sealed partial class GageVersionProjection
    {
        /// <summary>
        /// Builds the version record for one gage revision from the loaded lookups; the result
        /// depends on the projection's current revision and its content flags.
        /// </summary>
        internal GageRecordVersion ToVersion(GageRevision gage)
        {
            // The newest status event wins: first by greatest EffectiveOn, with no cutoff against
            // any date, then by recorded timestamp compared as an ordinal string. For example, two
            // events on the same day resolve to the one whose timestamp string sorts last.
            var currentStatus = statusEvents.Where(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId)).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.EventRecordedAtUtc, StringComparer.Ordinal).FirstOrDefault();
            // A missing event or unknown definition leaves status null. Status then becomes null
            // and due-list participation defaults to true.
            StatusDefinitionRevision status = currentStatus != null && statusDefinitions.TryGetValue(currentStatus.StatusDefinitionRevisionId, out var statusDefinition) ? statusDefinition : null;
            // Chosen by the same ordering as status: latest EffectiveOn, then latest recorded
            // timestamp string.
            var currentAssignment = assignments.Where(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId)).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.EventRecordedAtUtc, StringComparer.Ordinal).FirstOrDefault();
            // An assignment whose EffectiveThrough is earlier than its EffectiveOn, such as one
            // starting on day 10 and ending on day 5, is treated as no assignment. The display,
            // revision id and target type then all come from null.
            if (currentAssignment?.EffectiveThrough is { } futureThrough && futureThrough < currentAssignment.EffectiveOn)
            {
                currentAssignment = null;
            }
            // SingleOrDefault throws if more than one row matches, so each revision may have at
            // most one schedule, detail, determination, posted due date and photo link.
            var schedule = schedules.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var detail = details.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var determination = determinations.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var posted = dueDates.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var link = links.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.TargetRevisionId, gage.RevisionId));
            // Photo bytes are requested only when content is wanted and the revision is current,
            // unless historical photo bytes were asked for. Older revisions pass false for bytes.
            var photo = link != null && attachments.TryGetValue(link.AttachmentRevisionId, out var attachment) ? ReadPhoto(connection, attachment, includeContent && (includeHistoricalPhotoBytes || StringComparer.Ordinal.Equals(gage.RevisionId, current.RevisionId))) : null;
            // Optional lookups: a null id or an id missing from the dictionary yields null rather
            // than throwing.
            PickListItemRevision kind = gage.TypePickListItemRevisionId != null && kinds.TryGetValue(gage.TypePickListItemRevisionId, out var kindRevision) ? kindRevision : null;
            OrganizationRevision manufacturer = gage.ManufacturerOrganizationRevisionId != null && organizations.TryGetValue(gage.ManufacturerOrganizationRevisionId, out var manufacturerRevision) ? manufacturerRevision : null;
            // Looked up with no fallback, unlike the optional lookups around it; the record's
            // timestamp, actor and reason come from this entry.
            var recordAction = attribution[gage.RevisionId];
            var unitRevisionId = UnitRevision(gage.MeasurementUnit, kinds, connection);
            TemplateRevision template = gage.TemplateRevisionId != null && templates.TryGetValue(gage.TemplateRevisionId, out var templateRevision) ? templateRevision : null;
            // Test points come from the revision's template, not from the gage row. They are
            // ordered by DictionaryOrder, then by name. Required standards are kept only if their
            // gage has a current revision, and their due date comes from CurrentDueOn. Without a
            // template the array is empty.
            var versionTestPoints = template == null ? Array.Empty<GageTestPointRecord>() : testPoints.Where(row => StringComparer.Ordinal.Equals(row.TemplateRevisionId, template.RevisionId)).OrderBy(row => row.DictionaryOrder).ThenBy(row => row.Name, StringComparer.Ordinal).Select(row => new GageTestPointRecord
            {
                RevisionId = row.RevisionId, Name = row.Name, Kind = row.Kind, Unit = row.Unit, DecimalPrecision = row.DecimalPrecision, Nominal = row.Nominal, Minimum = row.Minimum, Maximum = row.Maximum,
                LowerTolerance = row.LowerTolerance, UpperTolerance = row.UpperTolerance, ToleranceKind = row.ToleranceKind, Comments = row.Comments,
                Standards = ReadRequiredStandards(row.RevisionId)
                    .Where(link => currentGagesByUuid.ContainsKey(link.StandardGageUuid))
                    .Select(link => { var standard = currentGagesByUuid[link.StandardGageUuid]; return new GageTestPointStandardRecord(standard.GageUuid, standard.HumanGageId, standard.SerialNumber, CurrentDueOn(standard.GageUuid), standard.TraceabilityIdentifier, link.RequirementNote); })
                    .OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase).ToArray()
            }).ToArray();
            // Links to procedure revisions that are not loaded are dropped. Text and source note
            // are read through the connection only when content is wanted, and the results are
            // sorted by title, then revision code.
            var versionProcedures = procedureLinks
                .Where(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId))
                .Where(row => procedures.ContainsKey(row.ProcedureRevisionId))
                .Select(row => { var procedure = procedures[row.ProcedureRevisionId]; return new GageProcedureRecord(procedure.RevisionId, procedure.ProcedureIdentity, procedure.RevisionCode, procedure.Title, row.Purpose, procedure.MediaType, includeContent ? ReadProcedureText(connection, procedure) : "", includeContent ? ReadProcedureSourceNote(connection, procedure, null) : null); })
                .OrderBy(row => row.Title, StringComparer.Ordinal).ThenBy(row => row.RevisionCode, StringComparer.Ordinal).ToArray();
            // Values targeting this revision are kept only when their definition is loaded. Each
            // value carries the unretired allowed items of its definition, and the fields are
            // sorted by name ignoring case.
            var versionCustomFields = customValues
                .Where(row => StringComparer.Ordinal.Equals(row.TargetRevisionId, gage.RevisionId))
                .Where(row => customDefinitions.ContainsKey(row.DefinitionRevisionId))
                .Select(row => { var definition = customDefinitions[row.DefinitionRevisionId]; var allowedItems = customAllowedItems.Values
                    .Where(item => StringComparer.Ordinal.Equals(item.DefinitionRevisionId, definition.RevisionId) && !item.IsRetired)
                    .OrderBy(item => item.DisplayOrder)
                    .Select(item => new GageCustomFieldAllowedItem(item.RevisionId, item.DisplayName))
                    .ToArray();
     // CustomFieldDisplay receives the whole item dictionary, not the filtered AllowedItems, so
     // formatting can still see retired items.
     return new GageCustomFieldRecord { DefinitionRevisionId = definition.RevisionId, Name = definition.Name, FieldType = definition.FieldType, Unit = definition.Unit, TextValue = row.TextValue, NumberValue = row.NumberValue, DateValue = row.DateValue, ListItemRevisionId = row.ListItemRevisionId, BooleanValue = row.BooleanValue, DisplayValue = CustomFieldDisplay(row, definition, customAllowedItems), AllowedItems = allowedItems }; })
                .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            // Takes the first matching row in calibrationHistory's existing order, with no sorting
            // here, so that order decides which calibration counts as latest.
            var latestCalibration = calibrationHistory.FirstOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));

            var isCurrent = StringComparer.Ordinal.Equals(gage.RevisionId, current.RevisionId);
            // Precedence is the determination's NextDueDate, then the posted due date, then the
            // schedule's manual date, then CurrentDueOn for the current revision only. A posted
            // row ends the chain even when its LocalDueDate is null. For example, a null
            // determination and a posted row with no date give null, even if the schedule has a
            // manual date.
            var nextDue = determination?.NextDueDate ?? (posted != null ? posted.LocalDueDate : schedule?.ManualDueDate ?? (isCurrent ? CurrentDueOn(gage.GageUuid) : null));
            // An after-pass pause clears the due date for every revision. This runs before the
            // current-revision adjustment, which then receives null.
            if (schedule?.PauseKind == "after-pass") nextDue = null;
            // Only the current revision passes through CurrentScheduleDue; historical revisions
            // keep the value from the chain.
            if (isCurrent) nextDue = CurrentScheduleDue(schedule, nextDue);
            // Attribution for the latest calibration is optional; without it,
            // LastCalibrationRecorder stays null.
            var latestCalibrationAction = latestCalibration != null && calibrationAttribution.TryGetValue(latestCalibration.RevisionId, out var latestCalibrationAction2) ? latestCalibrationAction2 : null;
            // LastCalibrationDate prefers the determination and falls back to the latest
            // calibration only for the current revision. Calibrator, supplier, department and
            // storage location become display names through RevisionDisplay. LastCalibratedBy
            // prefers the technician and falls back to the provider organization.
            // ProjectedDueDates is built from the final nextDue, so an after-pass pause passes
            // null into it.
            return new GageRecordVersion
            {
                GageUuid = gage.GageUuid,
                RevisionId = gage.RevisionId,
                SupersedesRevisionId = gage.SupersedesRevisionId,
                StatusEffectiveOn = currentStatus?.EffectiveOn,
                IsCurrent = isCurrent,
                HumanGageId = gage.HumanGageId,
                Description = gage.Description,
                Notes = gage.Notes,
                Status = status?.Name,
                RestrictedUse = ReadRestrictedUse(connection, gage, status?.Name),
                StatusRevisionId = status?.RevisionId,
                StatusParticipatesInDueList = status?.ParticipatesInDueList ?? true,
                Kind = kind?.DisplayName,
                KindRevisionId = kind?.RevisionId,
                Assignment = AssignmentDisplay(currentAssignment, people, organizations, places),
                AssignmentRevisionId = AssignmentRevision(currentAssignment),
                AssignmentTargetType = AssignmentTargetType(currentAssignment),
                Manufacturer = manufacturer?.DisplayName,
                ManufacturerRevisionId = manufacturer?.RevisionId,
                Department = RevisionDisplay(gage.DepartmentPickListItemRevisionId, kinds),
                DepartmentRevisionId = gage.DepartmentPickListItemRevisionId,
                Model = gage.Model,
                SerialNumber = gage.SerialNumber,
                AssetNumber = gage.AssetNumber,
                TraceabilityIdentifier = gage.TraceabilityIdentifier,
                IsReferenceStandard = gage.IsReferenceStandard,
                StorageLocation = RevisionDisplay(gage.HomePlaceRevisionId, places),
                StorageLocationRevisionId = gage.HomePlaceRevisionId,
                InServiceDate = gage.ServiceDate,
                RetirementDate = gage.RetirementDate,
                Owner = OwnerDisplay(gage, people, organizations),
                OwnerRevisionId = gage.OwnerPersonRevisionId ?? gage.OwnerOrganizationRevisionId,
                OwnerTargetType = gage.OwnerPersonRevisionId != null ? "person" : gage.OwnerOrganizationRevisionId != null ? "organization" : null,
                OwnershipKind = gage.OwnershipKind,
                Calibrator = RevisionDisplay(gage.DefaultProviderOrganizationRevisionId, organizations),
                CalibratorRevisionId = gage.DefaultProviderOrganizationRevisionId,
                EstimatedCalibrationHours = gage.EstimatedCalibrationHours,
                EstimatedCalibrationCost = gage.EstimatedCalibrationCost,
                DrawingNumber = detail?.DrawingNumber,
                DrawingDate = detail?.DrawingDate,
                ChangeLevel = detail?.ChangeLevel,
                PurchaseDate = detail?.PurchaseDate,
                PurchaseCost = detail?.PurchaseCost,
                Supplier = RevisionDisplay(detail?.SupplierOrganizationRevisionId, organizations),
                SupplierRevisionId = detail?.SupplierOrganizationRevisionId,
                GracePeriodDays = detail?.GracePeriodDays,
                MeasurementUnit = gage.MeasurementUnit,
                MeasurementUnitRevisionId = unitRevisionId,
                RangeMinimum = gage.RangeMinimum,
                RangeMaximum = gage.RangeMaximum,
                Resolution = gage.Resolution,
                ClonedFromGageUuid = gage.ClonedFromGageUuid,
                TestPoints = versionTestPoints,
                Procedures = versionProcedures,
                CustomFields = versionCustomFields,
                ScheduleMeaning = schedule?.Meaning ?? ScheduleMeaning.NoSchedule,
                IntervalValue = schedule?.IntervalValue,
                IntervalUnit = schedule?.IntervalUnit,
                CalendarAnchorDate = schedule?.CalendarAnchorDate,
                PausedOn = schedule?.PausedOn,
                PauseKind = schedule?.PauseKind,
                PauseAfterPass = schedule?.PauseAfterPass == true,
                HasLegacyScheduleRules = schedule != null && ScheduleDates.HasLegacyRules(schedule),
                LastCalibrationDate = determination?.LastCalibrationDate ?? (isCurrent ? latestCalibration?.PerformedOn : null),
                NextDueDate = nextDue,
                SkipDirection = EffectiveSkipDirection(schedule, skipCalendars),
                CalendarRevisionId = schedule?.SkipCalendarRevisionId,
                CalendarEntityId = schedule?.SkipCalendarRevisionId != null ? skipCalendars.GetValueOrDefault(schedule.SkipCalendarRevisionId)?.EntityId : null,
                CalendarName = schedule?.SkipCalendarRevisionId != null ? skipCalendars.GetValueOrDefault(schedule.SkipCalendarRevisionId)?.Name : null,
                CalendarDirectionOverride = schedule?.SkipDirection,
                ProjectedDueDates = ProjectDueDates(nextDue, schedule, skipCalendars, skipDates),
                LastCalibratedBy = latestCalibration != null ? RevisionDisplay(latestCalibration.TechnicianPersonRevisionId, people) ?? RevisionDisplay(latestCalibration.ProviderOrganizationRevisionId, organizations) : null,
                LastCalibrationRecorder = latestCalibrationAction?.ActorDisplayName,
                IntervalDeterminationKind = determination?.DeterminationKind,
                OfferedIntervalValue = determination?.OfferedIntervalValue,
                OfferedIntervalUnit = determination?.OfferedIntervalUnit,
                IntervalCitation = determination?.Citation,
                IntervalCitationUri = determination?.CitationUri,
                Photo = photo,
                RecordedAtUtc = recordAction.OccurredAtUtc,
                ActorDisplayName = recordAction.ActorDisplayName,
                ActorWindowsSid = recordAction.ActorWindowsSid,
                RevisionReason = recordAction.Reason
            };
        }

        /// <summary>
        /// Builds one history entry from a calibration revision; missing attribution is allowed and
        /// marks the entry as imported.
        /// </summary>
        internal GageCalibrationHistoryRecord ToCalibrationHistoryRecord(CalibrationRevision calibration)
        {
            // The return value is ignored; when no action exists, calibrationAction is null and
            // RecordedBy uses the fallback text. PerformedBy prefers the technician's display name
            // and falls back to the provider organization, while Provider always shows the
            // organization.
            calibrationAttribution.TryGetValue(calibration.RevisionId, out var calibrationAction);
            return new GageCalibrationHistoryRecord
            {
                RevisionId = calibration.RevisionId,
                State = calibration.State,
                PerformedOn = calibration.PerformedOn,
                PerformedBy = RevisionDisplay(calibration.TechnicianPersonRevisionId, people) ?? RevisionDisplay(calibration.ProviderOrganizationRevisionId, organizations),
                Provider = RevisionDisplay(calibration.ProviderOrganizationRevisionId, organizations),
                RecordedAtUtc = calibration.RecordedAtUtc,
                RecordedBy = calibrationAction?.ActorDisplayName ?? "Imported record",
                WorkType = calibration.WorkType,
                AsFoundCondition = calibration.AsFoundCondition,
                Outcome = calibration.Outcome,
                CertificateNumber = calibration.CertificateNumber,
                ActualHours = calibration.ActualHours,
                ActualCost = calibration.ActualCost,
                Findings = calibration.Findings
            };
        }
    }
}
