namespace AllaVia.Store;

/// <summary>
/// Metadata for an attachment content row. The content bytes are deduplicated by hash; attachment
/// links record what this attachment is about.
/// </summary>
[StoreTable("attachment_revision")]
public sealed record AttachmentRevision : RegisterRow
{
    /// <summary>
    /// This references attachment_content by its content_sha256 column rather than its row id. Null
    /// is allowed for a placeholder, per IsMissing.
    /// </summary>
    [StoreReference(typeof(AttachmentContent), "content_sha256")]
    public string? ContentSha256 { get; init; }

    public required string OriginalFilename { get; init; }

    public required string MimeType { get; init; }

    /// <summary>
    /// Nullable alongside the hash, so a placeholder without content need not record a size.
    /// </summary>
    public long? ByteLength { get; init; }

    public required string Kind { get; init; }

    public string? Description { get; init; }

    /// <summary>When the enclosed document or data itself says it was issued/generated, if known.</summary>
    public DateTimeOffset? SourceTime { get; init; }

    /// <summary>
    /// Marks this revision as a placeholder for an attachment that is expected to
    /// exist but has not yet been provided. When true, <see cref="MissingReason"/> should explain
    /// what is needed, and <see cref="ContentSha256"/> may be NULL because the content hasn't been
    /// imported yet.
    /// </summary>
    public bool IsMissing { get; init; }

    public string? MissingReason { get; init; }
}
