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
