namespace AllaVia.Store;

/// <summary>
/// Current usage method summary shown before its production session begins.
/// </summary>
public sealed record UsageSummary(
    string State,
    string? Consumed,
    string? Remaining,
    string Unit,
    string? ProductionBlockReason);

/// <summary>
/// A selected Calibration Baseline used by an update method prefill.
/// </summary>
public sealed record UsageCalibrationChoice(string RevisionId, DateOnly PerformedOn);
