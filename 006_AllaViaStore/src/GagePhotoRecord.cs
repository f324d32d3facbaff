namespace AllaVia.Store;

/// <summary>
/// Record equality compares Bytes by array reference, never by content.
/// </summary>
public sealed record GagePhotoRecord(
    string? AttachmentRevisionId,
    string OriginalFilename,
    string? MimeType,
    long ByteLength,
    string? ContentSha256,
    byte[]? Bytes,
    bool IsMissing);
