/*
 * Declares the store writer and two records: a schedule change request whose calendar and pause
 * settings are optional init properties, and a read-only schedule view.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
}

public sealed record ScheduleChangeInput(
    Guid RequestId, Guid GageUuid, string GageRevisionId, string Kind, string Reason)
{
    public DateOnly? CalendarAnchorDate { get; init; }
    public int? CalendarOrdinal { get; init; }
    public int? CalendarWeekday { get; init; }
    public bool PauseAfterPass { get; init; }
    public bool ReplaceLegacyRules { get; init; }
    /// <summary>
    /// JSON output leaves this flag out when it is false, so it appears only when set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool EndPauseWithoutExtension { get; init; }
}

public sealed record AdvancedScheduleView(
    string HumanGageId,
    string GageRevisionId,
    ScheduleRevision Schedule,
    DateOnly Today,
    DateOnly? DueDate);

/// <summary>
/// Pairs a proposal with the state it was reviewed against; ReviewHash fingerprints that reviewed
/// state.
/// </summary>
public sealed record ScheduleChangeReview(
    ScheduleChangeInput Proposal,
    AdvancedScheduleView Before,
    ScheduleRevision Schedule,
    DateOnly? RawDueDate,
    DateOnly? DueDate,
    DateOnly? ExampleDueDate,
    string Explanation,
    string ReviewHash);
