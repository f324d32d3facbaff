using AllaVia.Store;

namespace AllaVia.Due;

public enum GagePhotoProjectionErrorCode
{
    MultiplePrimaryPhotos,
}

public sealed class GagePhotoProjectionException(
    GagePhotoProjectionErrorCode code, string message) : Exception(message)
{
    public GagePhotoProjectionErrorCode Code { get; } = code;
}

public sealed record GagePhoto(string ContentSha256, string MimeType,
    long ByteLength, string OriginalFilename, byte[] Bytes);

public sealed record GagePhotos(GagePhoto? Primary,
    IReadOnlyList<GagePhoto> Additional);

public static class GagePhotoProjector
{
    public const string PrimaryPurpose = "gage_photo";
    public const string AdditionalPurpose = "gage_photo_additional";

    /// <summary>
    /// Throws GagePhotoProjectionException when the gage has more than one current primary link.
    /// </summary>
    public static GagePhotos Project(RegisterSnapshot snapshot, Guid gageUuid)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Maps every gage revision, not only current ones, to its gage, so links made against an
        // older revision still count. Duplicate revision ids throw.
        var revisionToGage = snapshot.Gages.ToDictionary(
            gage => gage.RevisionId, gage => gage.GageUuid, StringComparer.Ordinal);
        var links = SnapshotCurrent.Rows(snapshot.AttachmentLinks)
            .Where(link => string.Equals(link.TargetEntityType, "gage", StringComparison.Ordinal))
            .Where(link => revisionToGage.TryGetValue(link.TargetRevisionId, out var current)
                && current == gageUuid)
            .Where(link => string.Equals(link.Purpose, PrimaryPurpose, StringComparison.Ordinal)
                || string.Equals(link.Purpose, AdditionalPurpose, StringComparison.Ordinal))
            .OrderBy(link => link.RevisionId, StringComparer.Ordinal)
            .ToArray();
        var primaryCount = links.Where(link =>
            string.Equals(link.Purpose, PrimaryPurpose, StringComparison.Ordinal)).ToArray();
        if (primaryCount.Length > 1)
        {
            throw new GagePhotoProjectionException(
                GagePhotoProjectionErrorCode.MultiplePrimaryPhotos,
                $"Gage '{gageUuid}' has more than one current primary photo.");
        }
        var attachments = snapshot.Attachments.ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // Hashes match case-insensitively; among duplicates the first content row wins.
        var contents = snapshot.AttachmentContents
            .Where(content => content.ContentSha256 is not null)
            .GroupBy(content => content.ContentSha256!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // Null when the attachment is absent, marked missing, unhashed, not JPEG or PNG, or has no
        // stored content, so a primary link can still yield no primary photo. The bytes go into a
        // new array; changing it leaves the snapshot's bytes as they were.
        GagePhoto? Photo(AttachmentLink link) =>
            attachments.TryGetValue(link.AttachmentRevisionId, out var attachment)
            && attachment.IsMissing is false && attachment.ContentSha256 is not null
            && IsDisplayableImage(attachment.MimeType)
            && contents.TryGetValue(attachment.ContentSha256, out var content)
                ? new GagePhoto(content.ContentSha256, attachment.MimeType,
                    content.ByteLength, attachment.OriginalFilename,
                    [.. content.Bytes])
                : null;
        var primary = primaryCount.Length == 0 ? null : Photo(primaryCount[0]);
        var additional = links.Where(link =>
            string.Equals(link.Purpose, AdditionalPurpose, StringComparison.Ordinal))
            .Select(Photo).OfType<GagePhoto>().ToArray();
        return new GagePhotos(primary, additional);
    }

    private static bool IsDisplayableImage(string mimeType) =>
        string.Equals(mimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(mimeType, "image/png", StringComparison.OrdinalIgnoreCase);
}

public static class ShopCalendar
{
    /// <summary>
    /// Takes the date of the instant's wall-clock time in that zone: 02:00 UTC falls on the
    /// previous day in a zone five hours behind UTC. An unknown zone id throws.
    /// </summary>
    public static DateOnly LocalDate(DateTimeOffset instant, string timeZoneId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(timeZoneId);
        var zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(instant, zone).DateTime);
    }
}
