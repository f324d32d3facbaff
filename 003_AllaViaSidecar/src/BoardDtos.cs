using AllaVia.Due;

namespace AllaVia.Sidecar;

/// <summary>
/// Dates travel as strings, and a nullable SelectedBucket allows a board with no bucket chosen.
/// </summary>
internal sealed record DueBoardDto(
    string Shop,
    string AsOf,
    string? SelectedBucket,
    IReadOnlyList<BoardCountDto> Counts,
    IReadOnlyList<BoardRowDto> Rows);

internal sealed record BoardCountDto(
    string Bucket,
    int Count,
    WorkloadEstimate Hours,
    WorkloadEstimate Cost);

internal sealed record BoardRowDto(
    Guid GageUuid,
    string HumanId,
    string Description,
    string DueDate,
    string? Assignment,
    string Status,
    bool HasOpenDraft,
    string Bucket);
