namespace AllaVia.Store;

public sealed record ProcedureLibraryRecord
{
    public string? SourceNote { get; init; }
    public string EntityId { get; init; } = "";
    public required string RevisionId { get; init; }
    public required string ProcedureIdentity { get; init; }
    public required string RevisionCode { get; init; }
    public required string Title { get; init; }
    public DateOnly? EffectiveDate { get; init; }
    public DateOnly? RetiredDate { get; init; }
    public required string MediaType { get; init; }
    public required string Text { get; init; }
    public bool EditableText { get; init; }
    public long? ByteLength { get; init; }
    public string? RecordedBy { get; init; }
    public DateTimeOffset? RecordedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a record built without gages has an empty Gages list rather
    /// than null.
    /// </summary>
    public IReadOnlyList<ProcedureGageRecord> Gages { get; init; } = [];
}

/// <summary>
/// RevisionCode defaults to null and UsesCurrentRevision to true when a caller omits them.
/// </summary>
public sealed record ProcedureGageRecord(
    Guid GageUuid,
    string HumanGageId,
    string Description,
    string Purpose,
    string? RevisionCode = null,
    bool UsesCurrentRevision = true);

public sealed record ProcedureLibraryView(IReadOnlyList<ProcedureLibraryRecord> Rows);
