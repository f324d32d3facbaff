using System;
using System.Diagnostics.CodeAnalysis;

namespace AllaVia.Store;

[StoreTable("calibration_plan_point_freeze")]
public sealed record CalibrationPlanPointFreeze : RegisterRow
{
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    [StoreReference(typeof(TestPointRevision), "revision_id")]
    public string? SourceTestPointRevisionId { get; init; }

    public int DisplayOrder { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Stored as an integer, so existing enum members must keep their numbers or old rows change
    /// meaning.
    /// </summary>
    [StoreAsInteger]
    public TestPointKind Kind { get; init; }

    public string? Unit { get; init; }
    public int? DecimalPrecision { get; init; }
    public decimal? Nominal { get; init; }
    public decimal? Minimum { get; init; }
    public decimal? Maximum { get; init; }
    public decimal? LowerTolerance { get; init; }
    public decimal? UpperTolerance { get; init; }

    [StoreAsInteger]
    public ToleranceKind ToleranceKind { get; init; }

    public string? Comments { get; init; }
    public string? FormulaText { get; init; }
}

[StoreTable("calibration_plan_required_standard_freeze")]
public sealed record CalibrationPlanRequiredStandardFreeze : RegisterRow
{
    /// <summary>
    /// Points at the frozen point row rather than the live test point, so the standard list stays
    /// bound to the snapshot.
    /// </summary>
    [StoreReference(typeof(CalibrationPlanPointFreeze), "revision_id")]
    public required string CalibrationPlanPointRevisionId { get; init; }

    [StoreReference("gage_identity", "gage_uuid")]
    public Guid StandardGageUuid { get; init; }

    /// <summary>
    /// Copied at freeze time, so a later change to the gage's human ID leaves this record
    /// unchanged.
    /// </summary>
    public required string HumanGageIdAtFreeze { get; init; }
    public string? TraceabilityIdentifierAtFreeze { get; init; }
    public string? RequirementNote { get; init; }
}

[StoreTable("calibration_procedure_freeze")]
public sealed record CalibrationProcedureFreeze : RegisterRow
{
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    [StoreReference(typeof(ProcedureRevision), "revision_id")]
    public string? SourceProcedureRevisionId { get; init; }

    public required string ProcedureIdentity { get; init; }
    public required string RevisionCode { get; init; }
    public required string Title { get; init; }
    public required string MediaType { get; init; }

    /// <summary>
    /// References content by its SHA-256, tying the frozen procedure to the exact recorded bytes.
    /// </summary>
    [StoreReference(typeof(AttachmentContent), "content_sha256")]
    public required string FrozenContentSha256 { get; init; }
}
