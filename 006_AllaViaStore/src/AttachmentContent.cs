namespace AllaVia.Store;

/// <summary>
/// Stored attachment bytes. Identity is <c>content_sha256</c>; multiple attachment revisions can
/// share one content row.
/// </summary>
[StoreTable("attachment_content", UniqueColumns = ["content_sha256"])]
public sealed record AttachmentContent : RegisterRow
{
    /// <summary>
    /// Unique column, so the same bytes stored twice must reuse this row rather than add another.
    /// </summary>
    public required string ContentSha256 { get; init; }

    public required byte[] Bytes { get; init; }

    public long ByteLength { get; init; }
}
