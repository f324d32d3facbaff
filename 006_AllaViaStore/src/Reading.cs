namespace AllaVia.Store;

/// <summary>A point-level gage reading.</summary>
[StoreTable("reading")]
public sealed record Reading : RegisterRow
{
    /// <summary>Start-logged reading revision owning the point.</summary>
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    /// <summary>Frozen plan point revision the reading belongs to.</summary>
    [StoreReference(typeof(CalibrationPlanPointFreeze), "revision_id")]
    public required string CalibrationPlanPointRevisionId { get; init; }

    /// <summary>Unique sequence within the procedure.</summary>
    public int Sequence { get; init; }

    /// <summary>Value found before adjustment, if applicable.</summary>
    public decimal? AsFoundValue { get; init; }

    /// <summary>Value left after adjustment, if applicable.</summary>
    public decimal? AsLeftValue { get; init; }

    /// <summary>Derived attribute result.</summary>
    public string? AttributeResult { get; init; }

    /// <summary>Original measured precision value.</summary>
    public int? OriginalPrecision { get; init; }

    /// <summary>Unit symbol stored on the reading.</summary>
    public string? Unit { get; init; }

    /// <summary>Stored evaluated result.</summary>
    public required string EvaluatedResult { get; init; }

    /// <summary>Lower-bound limited-use allowance.</summary>
    public decimal? LimitedUseMinimum { get; init; }

    /// <summary>Upper-bound limited-use allowance.</summary>
    public decimal? LimitedUseMaximum { get; init; }

    /// <summary>Stated reason for limited-use acceptance.</summary>
    public string? LimitedUseReason { get; init; }
}
