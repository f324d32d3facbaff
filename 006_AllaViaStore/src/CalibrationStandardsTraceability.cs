using System.Collections.Frozen;
using AllaVia.Store;

namespace AllaVia.Store;

/// <summary>
/// Point and reading fields default to null, so a use of a standard need not name a point or
/// reading.
/// </summary>
public sealed record StandardUseEvidence(
    CalibrationRevision Calibration,
    Guid GageUuid,
    bool IsCurrent,
    string SourceRevisionId,
    CalibrationStandardInput Standard,
    string? PointName = null,
    int? ReadingSequence = null,
    string? ReadingRevisionId = null,
    string? LinkedHistoricalGageId = null);

public sealed record StandardsTraceabilitySnapshot(
    ShopRevision Shop,
    StandardsTraceabilityOptions Options,
    int SelectedRevisions,
    int RevisionsWithoutEvidence,
    IReadOnlyList<StandardUseEvidence> Entries);
