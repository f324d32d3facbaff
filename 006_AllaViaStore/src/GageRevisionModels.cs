namespace AllaVia.Store;

public sealed record GageTestPointStandardRecord(
    Guid StandardGageUuid,
    string HumanGageId,
    string? SerialNumber,
    DateOnly? NextDueDate,
    string? TraceabilityIdentifier,
    string? RequirementNote);

public sealed record GageTestPointRecord
{
    public string? RevisionId { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Unless set, a point is a numeric measurement with an absolute tolerance.
    /// </summary>
    public TestPointKind Kind { get; init; } = TestPointKind.Variable;
    public string? Unit { get; init; }
    public int? DecimalPrecision { get; init; }
    public decimal? Nominal { get; init; }
    public decimal? Minimum { get; init; }
    public decimal? Maximum { get; init; }
    public decimal? LowerTolerance { get; init; }
    public decimal? UpperTolerance { get; init; }
    public ToleranceKind ToleranceKind { get; init; } = ToleranceKind.Absolute;
    public string? Comments { get; init; }
    /// <summary>
    /// Defaults to an empty list, not null. Record equality compares this list by reference, so
    /// points holding equal standards in separate lists are unequal.
    /// </summary>
    public IReadOnlyList<GageTestPointStandardRecord> Standards { get; init; } = [];
}

/// <summary>
/// Omitted media type becomes text/plain; omitted text is empty.
/// </summary>
public sealed record GageProcedureRecord(
    string? RevisionId,
    string ProcedureIdentity,
    string RevisionCode,
    string Title,
    string Purpose,
    string MediaType = "text/plain",
    string Text = "",
    string? SourceNote = null);

public sealed record GageProcedureInput(
    string? RevisionId,
    string Purpose,
    string? ProcedureIdentity = null,
    string? RevisionCode = null,
    string? Title = null,
    string? Text = null,
    string? MediaType = null);
