namespace AllaVia.Store;

/// <summary>
/// One row of the version chain for a single gage.
/// 
/// <para>Carries every column the list needs to render plus the provenance the
/// "Last modified" cell wants. <see cref="IsCurrent"/> marks the current row of
/// the chain.</para>
/// </summary>
public sealed record GageRecordVersion
{
    public RestrictedUseView RestrictedUse { get; init; }
    public Guid GageUuid { get; init; }
    /// <summary>
    /// RevisionId, HumanGageId, Description, ActorDisplayName and ActorWindowsSid are required, so
    /// every object initializer must set them or the code does not compile.
    /// </summary>
    public required string RevisionId { get; init; }
    public string? SupersedesRevisionId { get; init; }
    public DateOnly? StatusEffectiveOn { get; init; }
    /// <summary>
    /// Defaults to false, so a version built without setting this reads as a non-current row of the
    /// chain.
    /// </summary>
    public bool IsCurrent { get; init; }
    public required string HumanGageId { get; init; }
    public required string Description { get; init; }
    public string? Notes { get; init; }
    public string? Status { get; init; }
    /// <summary>
    /// Each reference name and its revision id are separate nullable values. This type does not
    /// require one to be set when the other is.
    /// </summary>
    public string? StatusRevisionId { get; init; }

    /// <summary>
    /// Snapshot of the Status row's <c>participates_in_due_list</c> flag at this gage
    /// revision.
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
    public string? OwnerTargetType { get; init; }
    /// <summary>
    /// The ownership shape (shop / internal department / customer).
    /// Defaults to <c>shop</c>.
    /// </summary>
    public string OwnershipKind { get; init; } = "shop";
    public string? Calibrator { get; init; }
    public string? CalibratorRevisionId { get; init; }
    /// <summary>
    /// Estimated hours to perform one calibration. Nullable.
    /// </summary>
    public decimal? EstimatedCalibrationHours { get; init; }
    /// <summary>
    /// Estimated cost — the calibrator's own per-calibration cost estimate,
    /// not the historical actual cost. Nullable.
    /// </summary>
    public decimal? EstimatedCalibrationCost { get; init; }
    public string? DrawingNumber { get; init; }
    public DateOnly? DrawingDate { get; init; }
    public string? ChangeLevel { get; init; }
    public DateOnly? PurchaseDate { get; init; }
    public decimal? PurchaseCost { get; init; }
    public string? Supplier { get; init; }
    public string? SupplierRevisionId { get; init; }
    public int? GracePeriodDays { get; init; }
    public string? MeasurementUnit { get; init; }
    public string? MeasurementUnitRevisionId { get; init; }
    public decimal? RangeMinimum { get; init; }
    public decimal? RangeMaximum { get; init; }
    public decimal? Resolution { get; init; }
    public Guid? ClonedFromGageUuid { get; init; }
    /// <summary>
    /// Record equality compares TestPoints, Procedures and CustomFields by list reference, not by
    /// their items, so two versions holding separate lists with the same contents are not equal.
    /// The empty defaults keep each list non-null when an initializer leaves it out.
    /// </summary>
    public IReadOnlyList<GageTestPointRecord> TestPoints { get; init; } = [];
    public IReadOnlyList<GageProcedureRecord> Procedures { get; init; } = [];
    public IReadOnlyList<GageCustomFieldRecord> CustomFields { get; init; } = [];
    public ScheduleMeaning ScheduleMeaning { get; init; }
    public int? IntervalValue { get; init; }
    public string? IntervalUnit { get; init; }
    public DateOnly? LastCalibrationDate { get; init; }
    public DateOnly? NextDueDate { get; init; }

    /// <summary>
    /// Resolved display direction (<c>snap_to_earlier</c> / <c>snap_to_later</c> /
    /// <c>null</c>).
    /// </summary>
    public string? SkipDirection { get; init; }
    /// <summary>
    /// Like the lists above, this takes part in record equality by reference, so equal dates in
    /// separate list instances make two versions unequal.
    /// </summary>
    public IReadOnlyList<DateOnly> ProjectedDueDates { get; init; } = [];
    public DateOnly? CalendarAnchorDate { get; init; }
    public DateOnly? PausedOn { get; init; }

    /// <summary>
    /// Resolved pause kind (<c>indefinite</c> / <c>after-pass</c>).
    /// </summary>
    public string? PauseKind { get; init; }
    public bool PauseAfterPass { get; init; }
    public bool HasLegacyScheduleRules { get; init; }
    public string? CalendarRevisionId { get; init; }
    public string? CalendarEntityId { get; init; }
    public string? CalendarName { get; init; }
    public string? CalendarDirectionOverride { get; init; }
    public string? LastCalibratedBy { get; init; }
    public string? LastCalibrationRecorder { get; init; }
    public string? IntervalDeterminationKind { get; init; }
    public int? OfferedIntervalValue { get; init; }
    public string? OfferedIntervalUnit { get; init; }
    public string? IntervalCitation { get; init; }
    public string? IntervalCitationUri { get; init; }
    public GagePhotoRecord? Photo { get; init; }
    /// <summary>
    /// Left unset, this is default(DateTimeOffset) rather than a missing value, because the
    /// property is not nullable.
    /// </summary>
    public DateTimeOffset RecordedAtUtc { get; init; }
    public required string ActorDisplayName { get; init; }
    public required string ActorWindowsSid { get; init; }
    public string? RevisionReason { get; init; }
}
