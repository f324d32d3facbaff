namespace AllaVia.Due;

/// <summary>
/// Bundles deterministic due projection with a display decision for one gage.
/// </summary>
/// <param name="GageUuid">The identity of the projected gage.</param>
/// <param name="HumanGageId">The readable gage identifier.</param>
/// <param name="Description">The human-readable gage label.</param>
/// <param name="Bucket">The projected due and display urgency.</param>
/// <param name="DueDate">The reference date, or null when the gage has never been calibrated.</param>
/// <param name="AssignmentDisplay">The assigned user's fixed custodial display name, or null when no user is assigned.</param>
/// <param name="StatusName">The semantic status name carried from the gage's linked current status.</param>
/// <param name="IsInDueList">Whether the gage belongs on the visible due-list presentation.</param>
/// <param name="HasOpenDraftCalibration">Whether an unfinished calibration draft forces inclusion.</param>
/// <param name="PrimaryPhoto">The display-first primary photo, or null.</param>
/// <param name="GracePeriodDays">The gage's due-date grace period in days, or null when none is set.</param>
public sealed record DueClassificationRow(
    Guid GageUuid,
    string HumanGageId,
    string Description,
    DueBucket Bucket,
    DateOnly? DueDate,
    string? AssignmentDisplay,
    string StatusName,
    bool IsInDueList,
    bool HasOpenDraftCalibration,
    GagePhoto? PrimaryPhoto,
    int? GracePeriodDays)
{
    /// <summary>
    /// Gets the stable content hash for the display-first primary photo, when this gage has one.
    /// </summary>
    public string? PrimaryPhotoSha256 => PrimaryPhoto?.ContentSha256;
}
