namespace AllaVia.Store;

/// <summary>
///     A revision of an interval determination.
/// </summary>
/// <remarks>
///     <para>
///         This row keeps the interval that tooling software prepopulates apart from
///         the interval the verifier actually selected. A copied (inherited) interval
///         is the everyday case.
///     </para>
/// </remarks>
[StoreTable("interval_determination_revision")][StoreIntroducedIn(3)]
public sealed record IntervalDeterminationRevision : RegisterRow
{
    /// <summary>Governing gage revision</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>Governing schedule revision</summary>
    [StoreReference(typeof(ScheduleRevision), "revision_id")]
    public required string ScheduleRevisionId { get; init; }

    /// <summary>Determination kind</summary>
    public required string DeterminationKind { get; init; }

    /// <summary>Selected interval value</summary>
    public int SelectedIntervalValue { get; init; }

    /// <summary>Selected interval unit</summary>
    public required string SelectedIntervalUnit { get; init; }

    /// <summary>Offered interval value</summary>
    public int? OfferedIntervalValue { get; init; }

    /// <summary>Offered interval unit</summary>
    public string? OfferedIntervalUnit { get; init; }

    /// <summary>Last calibration date</summary>
    public DateOnly? LastCalibrationDate { get; init; }

    /// <summary>Next due date</summary>
    public DateOnly? NextDueDate { get; init; }

    /// <summary>Citation</summary>
    public string? Citation { get; init; }

    /// <summary>Citation URI</summary>
    public string? CitationUri { get; init; }

    /// <summary>Determined on</summary>
    public DateOnly DeterminedOn { get; init; }
}
