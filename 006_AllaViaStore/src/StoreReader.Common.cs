/*
 * Reader pieces the StoreReader files share. Current keeps the head revision of each entity in a
 * row list; AssignmentDisplay turns an assignment's revision ids into saved display names;
 * ApplySkipCalendar moves a raw due date off the closed days of its skip calendar;
 * ReadImportedCompletionContext and ReadImportedCompletionEvidence decide and read back the
 * availability an imported calibration returns the gage to when it is completed.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Keeps the rows that no other row in the same list supersedes.
    /// </summary>
    internal static IReadOnlyList<T> Current<T>(this IEnumerable<T> rows) where T : RegisterRow
    {
        var all = rows as IReadOnlyCollection<T> ?? rows.ToArray();
        var superseded = all.Where(row => row.SupersedesRevisionId is not null)
            .Select(row => row.SupersedesRevisionId!).ToHashSet(StringComparer.Ordinal);
        return all.Where(row => !superseded.Contains(row.RevisionId)).ToArray();
    }

    /// <summary>
    /// Moves a raw due date off the days its skip calendar closes: weekly skip days and the
    /// calendar's dated closures. The schedule's own direction wins over the calendar default.
    /// Moving backward never lands on or before <paramref name="after"/>; such a date is moved
    /// forward instead. A schedule without a calendar keeps the raw date.
    /// </summary>
    internal static DateOnly ApplySkipCalendar(DateOnly raw, ScheduleRevision schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars, IReadOnlyList<SkipCalendarDate> dates,
        DateOnly? after = null)
    {
        if (schedule.SkipCalendarRevisionId is not { } calendarId) return raw;
        if (!calendars.TryGetValue(calendarId, out var calendar))
            throw new InvalidStoreCommandException("The schedule calendar is missing. Review its calendar before calculating a due date.");
        if ((calendar.WeeklySkipDayMask & 0b1111111) == 0b1111111)
            throw new InvalidStoreCommandException("Every weekday is closed on this calendar. Review the calendar before calculating a due date.");
        var closed = dates.Where(d => d.SkipCalendarRevisionId == calendar.RevisionId).Select(d => d.LocalDate).ToHashSet();
        bool IsClosed(DateOnly date) => (calendar.WeeklySkipDayMask & (1 << (int)date.DayOfWeek)) != 0 || closed.Contains(date);
        DateOnly Move(DateOnly date, int step)
        {
            while (IsClosed(date)) date = date.AddDays(step);
            return date;
        }
        var direction = schedule.SkipDirection ?? calendar.DefaultDirection;
        if (direction is not ("forward" or "backward"))
            throw new InvalidStoreCommandException($"The calendar direction '{direction}' is not supported.");
        if (direction == "backward")
        {
            var earlier = Move(raw, -1);
            if (after is null || earlier > after.Value) return earlier;
        }
        return Move(raw, 1);
    }

    /// <summary>
    /// Joins the assignee's person, organization and place names as "A / B". Ids that do not
    /// resolve are skipped, identical names appear once, and null comes back when nothing resolves.
    /// </summary>
    private static string? AssignmentDisplay<TPerson, TOrganization, TPlace>(AssignmentEvent? assignment,
        IReadOnlyDictionary<string, TPerson> people, IReadOnlyDictionary<string, TOrganization> organizations,
        IReadOnlyDictionary<string, TPlace> places)
        where TPerson : RegisterRow where TOrganization : RegisterRow where TPlace : RegisterRow
    {
        if (assignment is null) return null;
        var parts = new[]
        {
            RevisionDisplay(assignment.AssigneePersonRevisionId, people),
            RevisionDisplay(assignment.AssigneeOrganizationRevisionId, organizations),
            RevisionDisplay(assignment.AssigneePlaceRevisionId, places)
        }.OfType<string>().Distinct(StringComparer.Ordinal).ToArray();
        return parts.Length == 0 ? null : string.Join(" / ", parts);
    }

    /// <summary>
    /// A calibration that was never started in this store (it has no workflow row, as when it came
    /// in through an import) has no recorded prior status, so its return availability is chosen
    /// in completion review. Returns null for a calibration started here. A failure takes its
    /// failure status; a pass takes the chosen status, which must be one of the offered options.
    /// When <paramref name="allowHistory"/> is false (the save itself), a pass without a choice is
    /// refused; a preview reports that the choice is still needed.
    /// </summary>
    internal static ImportedCompletionContext? ReadImportedCompletionContext(SqliteConnection connection,
        CalibrationRecordInput input, CalibrationRevision previous, GageRevision gage, bool allowHistory)
    {
        if (ReadRows<CalibrationWorkflowRevision>(connection).Any(w => w.CalibrationRevisionId == previous.RevisionId)) return null;
        var statuses = ReadRows<StatusDefinitionRevision>(connection);
        var current = Current(statuses);
        var options = current.Where(s => !s.IsRetired && s.Name is not ("Out for Calibration" or "Out of Tolerance" or "Failed verification check" or "Restricted use"))
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(s => new CalibrationAvailabilityOption(s.RevisionId, s.Name)).ToArray();
        var currentEvent = ReadRows<StatusEvent>(connection, currentOnly: true).SingleOrDefault(e => e.GageRevisionId == gage.RevisionId);
        var atReview = currentEvent is null ? "Unknown" : statuses.SingleOrDefault(s => s.RevisionId == currentEvent.StatusDefinitionRevisionId)?.Name ?? "Unknown";
        if (input.Outcome != "Pass")
        {
            var failure = previous.WorkType == "Verification Check" ? "Failed verification check" : "Out of Tolerance";
            return new ImportedCompletionContext(false, null, failure, options,
                new ImportedCompletionEvidence("import", previous.RevisionId, gage.RevisionId, false, "", failure, atReview, failure));
        }
        if (input.CompletionAvailability is not { } choice)
        {
            if (!allowHistory)
                throw new InvalidStoreCommandException("Choose the gage's availability after this imported calibration in completion review.");
            return new ImportedCompletionContext(true, null, null, options, null);
        }
        var chosen = options.SingleOrDefault(o => o.RevisionId == choice.StatusRevisionId)
            ?? throw new InvalidStoreCommandException("Choose one of the offered availability statuses for this imported calibration.");
        return new ImportedCompletionContext(false, chosen.RevisionId, chosen.Name, options,
            new ImportedCompletionEvidence("import", previous.RevisionId, gage.RevisionId, true, chosen.RevisionId, chosen.Name, atReview, chosen.Name));
    }

    /// <summary>
    /// Reads the availability decision an imported completion stored in its due-inputs snapshot
    /// ({completionInputs, availabilityDecision} or {dateCorrection, availabilityDecision}). Any
    /// other snapshot gives null.
    /// </summary>
    internal static ImportedCompletionEvidence? ReadImportedCompletionEvidence(string? snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(snapshot);
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && document.RootElement.TryGetProperty("availabilityDecision", out var decision)
                && decision.ValueKind == System.Text.Json.JsonValueKind.Object
                ? decision.Deserialize<ImportedCompletionEvidence>()
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
