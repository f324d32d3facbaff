using AllaVia.Core;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
}

public sealed record ScheduleChangeInput(Guid RequestId, Guid GageUuid, string GageRevisionId, string Kind, string Reason)
{
    public DateOnly? CalendarAnchorDate { get; init; }

    public int? CalendarOrdinal { get; init; }

    public int? CalendarWeekday { get; init; }

    public bool PauseAfterPass { get; init; }

    public bool ReplaceLegacyRules { get; init; }
}

/// <summary>
/// The schedule as it stands on Today, with its due date, which may be absent.
/// </summary>
public sealed record AdvancedScheduleView(
    string HumanGageId,
    string GageRevisionId,
    ScheduleRevision Schedule,
    DateOnly Today,
    DateOnly? DueDate);
