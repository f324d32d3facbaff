namespace AllaVia.Store;

/// <summary>
/// Values follow declaration order, so reordering members renumbers Draft through Superseded.
/// </summary>
public enum CalibrationState
{
    Draft,
    Completed,
    Voided,
    Superseded,
    InProgress = Draft,
    NotStarted = Draft,
    Pending = Draft
}
