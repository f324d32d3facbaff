/*
 * Immutable records for a standards traceability query: optional filters with null or false
 * defaults, one evidence record per standard use in a calibration revision, and a shop snapshot
 * with counts and entries.
 */
namespace AllaVia.Store;

public sealed record StandardsTraceabilityOptions(
    string? Query = null,
    DateOnly? FromDate = null,
    DateOnly? ThroughDate = null,
    bool IncludeEarlier = false);

/// <summary>
/// The point, reading and linked gage fields default to null.
/// </summary>
public sealed record StandardUseEvidence(CalibrationRevision Calibration, Guid GageUuid,
    bool IsCurrent, string SourceRevisionId, CalibrationStandardInput Standard,
    string? PointName = null, int? ReadingSequence = null,
    string? ReadingRevisionId = null, string? LinkedHistoricalGageId = null);

public sealed record StandardsTraceabilitySnapshot(ShopRevision Shop,
    StandardsTraceabilityOptions Options, int SelectedRevisions,
    int RevisionsWithoutEvidence, IReadOnlyList<StandardUseEvidence> Entries);
