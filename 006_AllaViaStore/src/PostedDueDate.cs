namespace AllaVia.Store;

/// <summary>
///     A due date the provider has posted for a gage.
/// </summary>
/// <remarks>
///     <para>
///         Something a provider has scheduled outside this system is recorded as such,
///         not presented as though AllaVia computed it. The row is what allows
///         <c>why</c> to say which one it is.
///     </para>
/// </remarks>
[StoreTable("posted_due_date")]
public sealed record PostedDueDate : RegisterRow
{
    /// <summary>Governing gage revision</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>
    ///     The governing schedule revision, if the posting was against one.
    /// </summary>
    [StoreReference(typeof(ScheduleRevision), "revision_id")]
    public string? ScheduleRevisionId { get; init; }

    /// <summary>Local due date</summary>
    public DateOnly LocalDueDate { get; init; }

    /// <summary>Provenance</summary>
    public required string Provenance { get; init; }

    /// <summary>Posted on</summary>
    public DateOnly? PostedOn { get; init; }

    /// <summary>Source note</summary>
    public string? SourceNote { get; init; }
}
