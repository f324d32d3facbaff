namespace AllaVia.Store;

/// <summary>The input describing an affected-work review.</summary>
public sealed record AffectedWorkReviewInput
{
    /// <summary>
    /// Every field is nullable, so this type alone requires none of them.
    /// </summary>
    public string? Cause { get; init; }
    public string? CauseDetails { get; init; }
    public DateOnly? IncidentOn { get; init; }
    public string? IncidentLocalTime { get; init; }
    public string? KnownGoodCalibrationRevisionId { get; init; }
    public DateOnly? ExposureStart { get; init; }
    public string? ExposureStartLocalTime { get; init; }
    public DateOnly? ExposureEnd { get; init; }
    public string? ExposureEndLocalTime { get; init; }
    public string? PeriodRationale { get; init; }
    public string? AffectedJobs { get; init; }
    public string? AffectedPartsProducts { get; init; }
    public string? AffectedInspections { get; init; }
    public string? Containment { get; init; }
    public string? Reinspection { get; init; }
    public string? Conclusions { get; init; }
    public string? CustomerNotificationReference { get; init; }
}

/// <summary>The validated persisted exceptional interpretation.</summary>
[StoreTable("affected_work_review_revision")]
[StoreIntroducedIn(7)]
public sealed record AffectedWorkReviewRevision : RegisterRow
{
    /// <summary>
    /// Required, and absent from the input type, so the calibration under review is always supplied
    /// separately from the review content.
    /// </summary>
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }
    public string? Cause { get; init; }
    public string? CauseDetails { get; init; }
    public DateOnly? IncidentOn { get; init; }
    public string? IncidentLocalTime { get; init; }
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public string? KnownGoodCalibrationRevisionId { get; init; }
    /// <summary>
    /// Each date is paired with a separate free-text local time, and this record neither enforces a
    /// time format nor orders start before end.
    /// </summary>
    public DateOnly? ExposureStart { get; init; }
    public string? ExposureStartLocalTime { get; init; }
    public DateOnly? ExposureEnd { get; init; }
    public string? ExposureEndLocalTime { get; init; }
    public string? PeriodRationale { get; init; }
    public string? AffectedJobs { get; init; }
    public string? AffectedPartsProducts { get; init; }
    public string? AffectedInspections { get; init; }
    public string? Containment { get; init; }
    public string? Reinspection { get; init; }
    public string? Conclusions { get; init; }
    public string? CustomerNotificationReference { get; init; }

    /// <summary>
    /// Copies every review field but not CalibrationRevisionId or anything inherited from
    /// RegisterRow, because the input type has no place for them. A field added to both records
    /// must also be added here, or it is lost when a revision is turned back into input.
    /// </summary>
    internal AffectedWorkReviewInput ToInput() => new()
    {
        Cause = Cause, CauseDetails = CauseDetails, IncidentOn = IncidentOn,
        IncidentLocalTime = IncidentLocalTime,
        KnownGoodCalibrationRevisionId = KnownGoodCalibrationRevisionId,
        ExposureStart = ExposureStart, ExposureStartLocalTime = ExposureStartLocalTime,
        ExposureEnd = ExposureEnd, ExposureEndLocalTime = ExposureEndLocalTime,
        PeriodRationale = PeriodRationale, AffectedJobs = AffectedJobs,
        AffectedPartsProducts = AffectedPartsProducts,
        AffectedInspections = AffectedInspections, Containment = Containment,
        Reinspection = Reinspection, Conclusions = Conclusions,
        CustomerNotificationReference = CustomerNotificationReference
    };
}
