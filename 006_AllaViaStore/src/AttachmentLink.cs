namespace AllaVia.Store;

/// <summary>
/// Links an attachment revision to any editable revision belonging to a managed object type.
/// </summary>
[StoreTable("attachment_link")]
public sealed record AttachmentLink : RegisterRow
{
    [StoreReference(typeof(AttachmentRevision))]
    public required string AttachmentRevisionId { get; init; }

    /// <summary>
    /// This target has no declared store reference; the type name and revision id together identify
    /// it.
    /// </summary>
    public required string TargetEntityType { get; init; }

    public required string TargetRevisionId { get; init; }

    public string? Purpose { get; init; }
}
