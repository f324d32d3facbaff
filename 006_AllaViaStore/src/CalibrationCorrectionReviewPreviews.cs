namespace AllaVia.Store;

public sealed record CalibrationCorrectionChange(string Field, string Before, string After);
/// <summary>
/// Equality compares Changes by list reference, so matching changes in separate lists are unequal.
/// </summary>
public sealed record CalibrationCorrectionReview(string HumanGageId, string PreviousRevisionId, bool RequiresManager, string ReviewHash, string SnapshotJson, IReadOnlyList<CalibrationCorrectionChange> Changes);
public sealed record CalibrationCorrectionAuthorization(string ReviewHash, ActorSnapshot Manager);
