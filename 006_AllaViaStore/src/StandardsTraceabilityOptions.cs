namespace AllaVia.Store;

/// <summary>
/// Every parameter has a default, so new() sets no query or dates and IncludeEarlier false.
/// </summary>
public sealed record StandardsTraceabilityOptions(
    string? Query = null,
    DateOnly? FromDate = null,
    DateOnly? ThroughDate = null,
    bool IncludeEarlier = false
);
