using AllaVia.Store;

namespace AllaVia.Due;

/// <summary>
/// Total is held as text, while the three counts stay integers.
/// </summary>
public sealed record WorkloadEstimate(
    string Total,
    int RecordedCount,
    int MissingCount,
    int InvalidCount);
