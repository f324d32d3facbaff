namespace AllaVia.Store;

public sealed record GageActivityFact(string Kind, string? RevisionId, string Text);

public sealed record GageActivityEntry(
    string CommandId,
    string CommandType,
    DateTimeOffset RecordedAtUtc,
    string? RecordedBy,
    string Outcome,
    string Reason,
    IReadOnlyList<GageActivityFact> Facts,
    IReadOnlyList<string> GageRevisionIds,
    IReadOnlyList<string> CalibrationRevisionIds);

public sealed record GageEvidenceSnapshot(
    GageRecordView Gage,
    ShopRevision? Shop,
    RecordFileView Files);

/// <summary>
/// A scanned label resolves to one gage and one specific revision of it.
/// </summary>
public sealed record GageLabelSelection(Guid GageUuid, string RevisionId);
