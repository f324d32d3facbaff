namespace AllaVia.Store;

/// <summary>Historical standard identity and status copied at reading start.</summary>
[StoreTable("reading_standard_snapshot")]
public sealed record ReadingStandardSnapshot : RegisterRow
{
    /// <summary>Start-logged reading revision using the standard.</summary>
    [StoreReference(typeof(Reading), "revision_id")]
    public required string ReadingRevisionId { get; init; }

    /// <summary>Standard gage identity.</summary>
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid StandardGageUuid { get; init; }

    /// <summary>Human ID copied at start.</summary>
    public required string HumanGageIdAtUse { get; init; }

    /// <summary>Traceability identifier copied at start.</summary>
    public string? TraceabilityIdentifierAtUse { get; init; }

    /// <summary>Certificate/report number copied at start, stored verbatim.</summary>
    public string? CertificateNumberAtUse { get; init; }

    /// <summary>Status text copied at start.</summary>
    public required string DueStateAtUse { get; init; }

    /// <summary>Due date copied at start.</summary>
    public DateOnly? DueDateAtUse { get; init; }
}
