namespace AllaVia.Store;

public sealed record ShopTemplateVersion(
    ShopTemplateRevision Template,
    string? SourceGageId,
    string? RecordedBy,
    DateTimeOffset RecordedAtUtc
);

/// <summary>
/// Pairs the current template version with its version history.
/// </summary>
public sealed record ShopTemplateView(
    ShopTemplateVersion Current,
    IReadOnlyList<ShopTemplateVersion> History
);

public sealed record ShopTemplateSetup(
    GageTermSelection Kind,
    GageTermSelection MeasurementUnit,
    decimal? RangeMinimum,
    decimal? RangeMaximum,
    decimal? Resolution,
    IReadOnlyList<GageTestPointInput> TestPoints,
    IReadOnlyList<GageProcedureRecord> Procedures
);

/// <summary>
/// Setup is what this version would apply to a gage; CanApply says whether applying is allowed.
/// </summary>
public sealed record ShopTemplatePreview(
    ShopTemplateVersion Version,
    ShopTemplateSetup Setup,
    bool CanApply
);
