namespace AllaVia.Store;

public sealed record GageTermSelection
{
    public required string DisplayName { get; init; }
    public string? RevisionId { get; init; }
    public string? TargetType { get; init; }
}

public sealed record GageScheduleInput
{
    public GageCalendarSelection Calendar { get; init; }
    public bool PreserveExisting { get; init; }
    public ScheduleMeaning Meaning { get; init; }
    public int? IntervalValue { get; init; }
    public string? IntervalUnit { get; init; }
    public DateOnly? LastCalibrationDate { get; init; }
    public DateOnly? NextDueDate { get; init; }
    public string? SkipDirection { get; init; }
}

public sealed record GagePhotoInput
{
    /// <summary>
    /// Record equality compares this array by reference, so two photo inputs holding identical
    /// bytes are not equal.
    /// </summary>
    public required byte[] Bytes { get; init; }
    public required string OriginalFilename { get; init; }
    public required string MimeType { get; init; }
}

public sealed record GageTestPointInput
{
    public required string Name { get; init; }
    public TestPointKind Kind { get; init; }
    public string? Unit { get; init; }
    public int? DecimalPrecision { get; init; }
    public decimal? Nominal { get; init; }
    public decimal? Minimum { get; init; }
    public decimal? Maximum { get; init; }
    public decimal? LowerTolerance { get; init; }
    public decimal? UpperTolerance { get; init; }
    public ToleranceKind ToleranceKind { get; init; }
    public string? Comments { get; init; }
    /// <summary>
    /// Defaults to an empty list when the initializer omits it. Record equality compares this list
    /// by reference, not by its items.
    /// </summary>
    public IReadOnlyList<GageTestPointStandardInput> Standards { get; init; } = [];
}

public sealed record GageTestPointStandardInput(
    Guid StandardGageUuid,
    string? RequirementNote);
