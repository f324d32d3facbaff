using System;

namespace AllaVia.Store;

/// <summary>
/// One immutable revision of a recorded calibration event.
/// </summary>
/// <remarks>
/// A calibration is first a permanent record of work already performed and then,
/// optionally, a completion that advances a schedule. The natural key is the
/// revision identity established by <see cref="RegisterRow"/>: it distinguishes
/// separate calibration events and repeated work on the same gage, and a
/// correction is recorded by a supersession that itself carries a non-empty
/// <see cref="RegisterRow.Reason"/>.
/// All relationships here are revision-to-revision references to immutable
/// snapshots: the calibrated gage revision, the schedule revision the event
/// satisfied, and the procedure and person revisions used. The procedure version
/// is obtained through the procedure revision rather than duplicated.
/// Measurements are the value-rich evidence of the event and are not themselves
/// part of this record.
/// </remarks>
/// <example>
/// <code>
/// var revision = new CalibrationRevision
/// {
///     RevisionId = "01HZX7N4M8Q2K5P9R6T4S3V7WA",
///     SupersedesRevisionId = null,
///     Reason = null,
///     GageRevisionId = "01HZX7N4M8Q2K5P9R6T4S3V7WB",
///     ScheduleRevisionId = "01HZX7N4M8Q2K5P9R6T4S3V7WC",
///     TemplateRevisionId = "01HZX7N4M8Q2K5P9R6T4S3V7WD",
///     State = CalibrationState.Completed,
///     PerformedOn = new DateOnly(2026, 7, 8),
///     RecordedAtUtc = new DateTimeOffset(2026, 7, 8, 16, 30, 0, TimeSpan.Zero),
///     TechnicianPersonRevisionId = "01HZX7N4M8Q2K5P9R6T4S3V7WE",
///     DepartmentPickListItemRevisionId = null,
///     ProviderOrganizationRevisionId = null,
///     WorkType = "internal",
///     AsFoundCondition = "in tolerance",
///     Outcome = "pass",
///     ActionRequired = null,
///     CertificateNumber = null,
///     CertificateIssuer = null,
///     ActualHours = 0.5m,
///     ActualCost = null,
///     FrozenHumanGageId = "GKO-00000012 rev 2",
///     ScheduleMeaningAtCompletion = ScheduleMeaning.LastCalibrated,
///     DueDateAtCompletion = new DateOnly(2027, 7, 8),
/// };
/// </code>
/// </example>
[StoreTable("calibration_revision")]
public sealed record CalibrationRevision : RegisterRow
{
    /// <summary>Gets the calibrated gage revision, a required reference to GageRevision.identity.</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>Gets the satisfied schedule revision, a reference to ScheduleRevision.identity; null when unscheduled.</summary>
    [StoreReference(typeof(ScheduleRevision), "revision_id")]
    public string? ScheduleRevisionId { get; init; }

    /// <summary>Gets the procedure template or version revision used; the procedure version is reached through it rather than duplicated.</summary>
    [StoreReference(typeof(TemplateRevision), "revision_id")]
    public string? TemplateRevisionId { get; init; }

    /// <summary>Gets whether the event is planned, started, completed, failed, or voided.</summary>
    [StoreAsInteger]
    public CalibrationState State { get; init; }

    /// <summary>Gets the local date on which the calibration was performed.</summary>
    public DateOnly PerformedOn { get; init; }

    /// <summary>Gets the UTC instant at which the event was recorded in this application.</summary>
    public DateTimeOffset RecordedAtUtc { get; init; }

    /// <summary>Gets the person revision of the recorded technician, a reference to PersonRevision.identity.</summary>
    [StoreReference(typeof(PersonRevision), "revision_id")]
    public string? TechnicianPersonRevisionId { get; init; }

    /// <summary>Gets the department pick-list item revision for an internal technician.</summary>
    [StoreReference(typeof(PickListItemRevision), "revision_id")]
    public string? DepartmentPickListItemRevisionId { get; init; }

    /// <summary>Gets the organization of the calibration provider, a reference to OrganizationRevision.identity.</summary>
    [StoreReference(typeof(OrganizationRevision), "revision_id")]
    public string? ProviderOrganizationRevisionId { get; init; }

    /// <summary>Gets whether the work was performed internally or by an external provider.</summary>
    public required string WorkType { get; init; }

    /// <summary>Gets the observed condition of the gage when it was found.</summary>
    public required string AsFoundCondition { get; init; }

    /// <summary>Gets the outcome of the calibration event.</summary>
    public required string Outcome { get; init; }

    /// <summary>Gets the findings text supplied by the technician, not parsed into values.</summary>
    public string? Findings { get; init; }

    /// <summary>Gets any action required as a result of the outcome.</summary>
    public string? ActionRequired { get; init; }

    /// <summary>Gets the certificate number for an external calibration, when one exists.</summary>
    public string? CertificateNumber { get; init; }

    /// <summary>Gets the certificate issuer for an external calibration, when one exists.</summary>
    public string? CertificateIssuer { get; init; }

    /// <summary>Gets the actual hours spent, or null when unrecorded.</summary>
    public decimal? ActualHours { get; init; }

    /// <summary>Gets the actual cost, or null when unrecorded.</summary>
    public decimal? ActualCost { get; init; }

    /// <summary>Gets the free-text account or cost-reference field, which does not implement a financial model.</summary>
    public string? AccountReference { get; init; }

    /// <summary>Gets the free-text job-run or program-reference field.</summary>
    public string? JobReference { get; init; }

    /// <summary>Gets the free-text purchase-order field.</summary>
    public string? PurchaseOrder { get; init; }

    /// <summary>Gets the free-text customer-reference field.</summary>
    public string? CustomerReference { get; init; }

    /// <summary>Gets the uncertainty magnitude, or null when it does not apply or is unknown.</summary>
    public decimal? UncertaintyValue { get; init; }

    /// <summary>Gets the unit of the uncertainty magnitude.</summary>
    public string? UncertaintyUnit { get; init; }

    /// <summary>Gets the kind of uncertainty, such as expanded or combined.</summary>
    public string? UncertaintyKind { get; init; }

    /// <summary>Gets the frozen human gage identity of the calibrated gage, which is not a foreign key.</summary>
    public string? FrozenHumanGageId { get; init; }

    /// <summary>Gets the frozen description of the calibrated gage revision.</summary>
    public string? FrozenDescription { get; init; }

    /// <summary>Gets the frozen gage model.</summary>
    public string? FrozenModel { get; init; }

    /// <summary>Gets the frozen gage serial number.</summary>
    public string? FrozenSerialNumber { get; init; }

    /// <summary>Gets the frozen instrument measurement unit.</summary>
    public string? FrozenMeasurementUnit { get; init; }

    /// <summary>Gets the frozen schedule meaning at completion.</summary>
    [StoreAsInteger]
    public ScheduleMeaning ScheduleMeaningAtCompletion { get; init; }

    /// <summary>Gets the frozen due date produced by the versioned schedule algorithm.</summary>
    public DateOnly? DueDateAtCompletion { get; init; }

    /// <summary>Gets the serialized frozen versioned due-date calculation inputs used by the algorithm version recorded with it.</summary>
    public string? DueInputsSnapshot { get; init; }
}
