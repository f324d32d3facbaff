namespace AllaVia.Store;

/// <summary>
/// Members after ScheduleMeaning are optional; flags default to false and the others to null when
/// callers omit them.
/// </summary>
public sealed record CalibrationCompletionPreview(string CalibrationRevisionId, string GageRevisionId, DateOnly PerformedOn, string Outcome, string Availability, DateOnly? DueDateToPost, ScheduleMeaning ScheduleMeaning, bool ManualDateRequired = false, bool NeedsManualDate = false, bool ImportedAvailabilityRequired = false, bool NeedsAvailabilityChoice = false, CalibrationAvailabilityChoice? ReviewedAvailabilityChoice = null, IReadOnlyList<CalibrationAvailabilityOption>? AvailabilityOptions = null, UsageRevision? Usage = null, string? CalendarRevisionId = null, bool PausesAfterPass = false, DateOnly? RawDueDate = null);
