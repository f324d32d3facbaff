namespace AllaVia.Store;

public sealed record CalibrationPointView(CalibrationPlanPointFreeze Point, IReadOnlyList<CalibrationPlanRequiredStandardFreeze> RequiredStandards);

/// <summary>
/// InstructionRevisionId, ByteLength and SourceNote default to null, so a view can be built from
/// identity, revision, title, media type and text alone.
/// </summary>
public sealed record CalibrationInstructionView(string Identity, string Revision, string Title, string MediaType, string? Text, string? InstructionRevisionId = null,
    long? ByteLength = null, string? SourceNote = null);
public sealed record ImportedCalibrationInstructionReference(string SourceReferenceKey, string? InstructionKey, string? Identity, string? Title);
public sealed record CalibrationSavedVersion(string RevisionId, string? SupersedesRevisionId, CalibrationState State,
    DateOnly PerformedOn, DateTimeOffset RecordedAtUtc, string RecordedBy, string RevisionReason, bool IsCurrent);
