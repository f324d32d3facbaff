using System.Diagnostics.CodeAnalysis;

namespace AllaVia.Store;

[StoreTable("schedule_revision")]
public sealed record ScheduleRevision : RegisterRow
{
    [StoreReference(typeof(GageRevision), "revision_id")] public required string GageRevisionId { get; init; }
    /// <summary>
    /// Saved as its number, so renumbering or reordering ScheduleMeaning members changes what
    /// existing rows mean.
    /// </summary>
    [StoreAsInteger] public ScheduleMeaning Meaning { get; init; }
    public string? ScheduleKind { get; init; }
    public int? IntervalValue { get; init; }
    public string? IntervalUnit { get; init; }
    public string? Recurrence { get; init; }
    [StoreIntroducedIn(20)] public DateOnly? CalendarAnchorDate { get; init; }
    [StoreIntroducedIn(20)] public int? CalendarOrdinal { get; init; }
    [StoreIntroducedIn(20)] public int? CalendarWeekday { get; init; }
    [StoreIntroducedIn(20)] public bool? PauseAfterPass { get; init; }
    [StoreIntroducedIn(20)] public DateOnly? PausedOn { get; init; }
    [StoreIntroducedIn(20)] public string? PauseKind { get; init; }
    [StoreIntroducedIn(20)] public string? PauseReason { get; init; }
    [StoreIntroducedIn(20)] public DateOnly? ResumedAfterPassOn { get; init; }
    [StoreIntroducedIn(20)] public string? ChangeRequestHash { get; init; }
    [StoreIntroducedIn(31)] public DateOnly? PausedDueDate { get; init; }
    public DateOnly? ManualDueDate { get; init; }
    public string? ManualDueReason { get; init; }
    public int? PauseIntervalValue { get; init; }
    public string? PauseIntervalUnit { get; init; }
    /// <summary>
    /// A plain bool, so unlike the nullable settings here it cannot tell "not set" from false.
    /// </summary>
    public bool PauseOnComplete { get; init; }
    [StoreReference(typeof(SkipCalendarRevision), "revision_id")] public string? SkipCalendarRevisionId { get; init; }
    public string? SkipDirection { get; init; }

    /// <summary>
    /// Declaring the copy constructor removes the implicit parameterless one, so it is restated for
    /// object initializers.
    /// </summary>
    public ScheduleRevision() { }
    /// <summary>
    /// Stands in for the generated copy constructor that `with` calls. A property added later must
    /// also be copied here, or every copy loses it. SetsRequiredMembers marks GageRevisionId as
    /// set.
    /// </summary>
    [SetsRequiredMembers] private ScheduleRevision(ScheduleRevision original) : base(original) {
        GageRevisionId = original.GageRevisionId; Meaning = original.Meaning; ScheduleKind = original.ScheduleKind;
        IntervalValue = original.IntervalValue; IntervalUnit = original.IntervalUnit; Recurrence = original.Recurrence;
        CalendarAnchorDate = original.CalendarAnchorDate; CalendarOrdinal = original.CalendarOrdinal; CalendarWeekday = original.CalendarWeekday;
        PauseAfterPass = original.PauseAfterPass; PausedOn = original.PausedOn; PauseKind = original.PauseKind;
        PauseReason = original.PauseReason; ResumedAfterPassOn = original.ResumedAfterPassOn; ChangeRequestHash = original.ChangeRequestHash; PausedDueDate = original.PausedDueDate;
        ManualDueDate = original.ManualDueDate; ManualDueReason = original.ManualDueReason;
        PauseIntervalValue = original.PauseIntervalValue; PauseIntervalUnit = original.PauseIntervalUnit; PauseOnComplete = original.PauseOnComplete;
        SkipCalendarRevisionId = original.SkipCalendarRevisionId; SkipDirection = original.SkipDirection;
    }
}
