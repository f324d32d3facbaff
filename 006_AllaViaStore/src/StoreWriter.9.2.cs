using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    private readonly SqliteConnection connection;
    private bool disposed;

    public string RetireGageTerm(RetireGageTermInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        if (!GageTermCategories.All.Contains(input.Category, StringComparer.Ordinal))
        {
            throw new InvalidStoreCommandException("The pick-list category is not supported.");
        }
        // Each record type is accepted only under the categories that can hold it. For example, a
        // person may be retired under "assignment" or "owner" but not under "calibrator".
        RegisterRow replacement = (input.Category, input.TargetType) switch
        {
            ("status", "status") => Retired(ReadRequiredRevision<StatusDefinitionRevision>(input.RevisionId),
                row => row with { IsRetired = true }),
            ("kind" or "measurement_unit", "pick_list_item") => Retired(ReadRequiredRevision<PickListItemRevision>(input.RevisionId),
                row => row with { IsRetired = true }),
            ("assignment" or "owner", "person") => Retired(ReadRequiredRevision<PersonRevision>(input.RevisionId),
                row => row with { IsActive = false }),
            ("assignment" or "storage_location", "place") => Retired(ReadRequiredRevision<PlaceRevision>(input.RevisionId),
                row => row with { IsActive = false }),
            ("assignment" or "owner" or "calibrator" or "manufacturer" or "supplier", "organization")
                => Retired(ReadRequiredRevision<OrganizationRevision>(input.RevisionId), row => row with { IsActive = false }),
            _ => throw new InvalidStoreCommandException("The pick-list term type is not supported."),
        };
        // Retirement is appended as a correction that supersedes the old revision. Old gage
        // revisions that point at it still resolve.
        return AppendCorrection(replacement, actor, "Term retired in Settings; historical references remain readable.", null);
    }

    private static T Retired<T>(T current, Func<T, T> change) where T : RegisterRow
    {
        // The extra copy means the keys set below always go on a new object, even if the change
        // hands back its input, so the row read from the store is never altered. Record copying
        // keeps the runtime type, so the cast back to T holds.
        var replacement = (T)(((RegisterRow)change(current)) with { });
        replacement.RevisionId = NewRevisionId("term");
        // The unique suffix keeps the replacement's key distinct from the original's while still
        // showing which key it came from.
        replacement.ExternalKey = $"{current.ExternalKey}:RETIRED:{Guid.NewGuid():N}";
        replacement.SupersedesRevisionId = current.RevisionId;
        return replacement;
    }

    private T ReadRequiredRevision<T>(string revisionId) where T : RegisterRow
    {
        // The read runs in a transaction that is rolled back, because nothing is written.
        // Out-of-scope rows are included so already-retired terms are still found.
        using var transaction = connection.BeginTransaction();
        var row = ReadRows<T>(transaction, includeOutOfScope: true)
            .SingleOrDefault(candidate => StringComparer.Ordinal.Equals(candidate.RevisionId, revisionId));
        transaction.Rollback();
        return row is not null ? row
            : throw new InvalidStoreCommandException("The term is no longer current. Reload Settings and try again.");
    }

    private StatusDefinitionRevision ResolveStatus(SqliteTransaction transaction, string commandId,
        GageTermSelection selection, bool participates, bool isNewGage, string? allowedHistoricalRevisionId)
    {
        var selectedId = selection.RevisionId;
        // If the id names a saved status, use the revision the reader currently shows for that
        // assignment, provided it is not retired and its label still matches. Otherwise the
        // selection is checked as sent.
        if (selectedId is not null && ReadRows<StatusDefinitionRevision>(transaction).Any(s => s.RevisionId == selectedId))
        {
            var displayed = StoreReader.CurrentStatusForAssignment(connection, selectedId);
            if (!displayed.IsRetired && SameLabel(displayed.Name, selection.DisplayName))
            {
                selection = selection with { RevisionId = displayed.RevisionId };
            }
        }
        // Order matters: an explicit choice first, then a non-retired status with the same label,
        // and only then a new status. This keeps a typed name from creating duplicates.
        var selected = ResolveSelectedRevision<StatusDefinitionRevision>(
            transaction, selection, "status", isNewGage, allowedHistoricalRevisionId, row => !row.IsRetired);
        if (selected is not null) return selected;
        var current = ReadCurrentRows<StatusDefinitionRevision>(transaction)
            .FirstOrDefault(row => !row.IsRetired && SameLabel(row.Name, selection.DisplayName));
        if (current is not null) return current;
        var entityId = $"status:{Guid.NewGuid():D}";
        var revision = new StatusDefinitionRevision
        {
            RevisionId = NewRevisionId("status"), EntityId = entityId, ExternalKey = $"UI:STATUS:{entityId}",
            Name = selection.DisplayName.Trim(), Color = participates ? "#26734D" : "#667487",
            ParticipatesInDueList = participates, IsRetired = false,
        };
        InsertValidatedRow(transaction, commandId, revision);
        return revision;
    }

    private PickListItemRevision ResolvePickListItem(SqliteTransaction transaction, string commandId,
        string purpose, string listName, GageTermSelection selection, bool isNewGage, string? allowedHistoricalRevisionId)
    {
        var selected = ResolveSelectedRevision<PickListItemRevision>(
            transaction, selection, "pick_list_item", isNewGage, allowedHistoricalRevisionId, row => !row.IsRetired);
        if (selected is not null) return selected;
        var lists = ReadCurrentRows<PickListRevision>(transaction);
        var list = lists.FirstOrDefault(row => !row.IsRetired && StringComparer.Ordinal.Equals(row.Purpose, purpose));
        // A list is created per purpose on first use, so later items of the same purpose share it.
        if (list is null)
        {
            // Single requires exactly one current shop. The new list is tied to it.
            var shop = ReadCurrentRows<ShopRevision>(transaction).Single();
            list = new PickListRevision
            {
                RevisionId = NewRevisionId("pick-list"), EntityId = $"pick-list:{purpose}",
                ExternalKey = $"UI:PICK-LIST:{purpose}", ShopRevisionId = shop.RevisionId, Name = listName,
                Purpose = purpose, IsRetired = false,
            };
            InsertValidatedRow(transaction, commandId, list);
        }
        // Retired items are counted too, so a new item always sorts after every existing one. For
        // example, three items with one retired give order 3.
        var items = ReadCurrentRows<PickListItemRevision>(transaction)
            .Where(row => StringComparer.Ordinal.Equals(row.PickListRevisionId, list.RevisionId)).ToArray();
        var reusable = items.FirstOrDefault(row => !row.IsRetired && SameLabel(row.DisplayName, selection.DisplayName));
        if (reusable is not null) return reusable;
        var entityId = $"pick-list-item:{Guid.NewGuid():D}";
        var item = new PickListItemRevision
        {
            RevisionId = NewRevisionId("pick-list-item"), EntityId = entityId,
            ExternalKey = $"UI:PICK-LIST-ITEM:{entityId}", PickListRevisionId = list.RevisionId,
            StableItemId = Guid.NewGuid().ToString("D"), DisplayName = selection.DisplayName.Trim(),
            DisplayOrder = items.Length, IsRetired = false,
        };
        InsertValidatedRow(transaction, commandId, item);
        return item;
    }

    private OrganizationRevision ResolveOrganization(SqliteTransaction transaction, string commandId,
        GageTermSelection selection, string kind, bool isNewGage, string? allowedHistoricalRevisionId)
    {
        var selected = ResolveSelectedRevision<OrganizationRevision>(
            transaction, selection, "organization", isNewGage, allowedHistoricalRevisionId, row => row.IsActive);
        if (selected is not null) return selected;
        var reusable = ReadCurrentRows<OrganizationRevision>(transaction)
            .FirstOrDefault(row => row.IsActive && SameLabel(row.DisplayName, selection.DisplayName));
        if (reusable is not null) return reusable;
        var entityId = $"organization:{Guid.NewGuid():D}";
        var organization = new OrganizationRevision { RevisionId = NewRevisionId("organization"), EntityId = entityId,
            ExternalKey = $"UI:ORGANIZATION:{entityId}", DisplayName = selection.DisplayName.Trim(), Kind = kind, IsActive = true };
        InsertValidatedRow(transaction, commandId, organization);
        return organization;
    }

    private PlaceRevision ResolvePlace(SqliteTransaction transaction, string commandId,
        GageTermSelection selection, string kind, bool isNewGage, string? allowedHistoricalRevisionId)
    {
        var selected = ResolveSelectedRevision<PlaceRevision>(
            transaction, selection, "place", isNewGage, allowedHistoricalRevisionId, row => row.IsActive);
        if (selected is not null) return selected;
        var reusable = ReadCurrentRows<PlaceRevision>(transaction)
            .FirstOrDefault(row => row.IsActive && SameLabel(row.DisplayName, selection.DisplayName));
        if (reusable is not null) return reusable;
        var entityId = $"place:{Guid.NewGuid():D}";
        var place = new PlaceRevision { RevisionId = NewRevisionId("place"), EntityId = entityId,
            ExternalKey = $"UI:PLACE:{entityId}", DisplayName = selection.DisplayName.Trim(), Kind = kind, IsActive = true };
        InsertValidatedRow(transaction, commandId, place);
        return place;
    }

    private (string? PersonRevisionId, string? OrganizationRevisionId) ResolveOwner(SqliteTransaction transaction,
        string commandId, GageTermSelection? selection, string ownershipKind, bool isNewGage,
        string? allowedPersonRevisionId, string? allowedOrganizationRevisionId, bool preserveEnteredPersonName = false)
    {
        // A blank or missing owner clears both owner ids instead of failing.
        if (selection is null || string.IsNullOrWhiteSpace(selection.DisplayName)) return (null, null);
        // With no explicit type, the ownership kind "employee" means a person. Every other kind
        // means an organisation.
        var targetType = selection.TargetType ?? (StringComparer.Ordinal.Equals(ownershipKind, "employee")
            ? "person" : "organization");
        if (StringComparer.Ordinal.Equals(targetType, "organization"))
        {
            // An organisation created or reused here is always saved with kind "owner", whatever
            // the ownership kind.
            var organization = ResolveOrganization(transaction, commandId, selection with { TargetType = "organization" }, "owner",
                isNewGage, allowedOrganizationRevisionId);
            return (null, organization.RevisionId);
        }
        if (!StringComparer.Ordinal.Equals(targetType, "person"))
        {
            throw new InvalidStoreCommandException("An owner must be a person or an organisation.");
        }
        var selected = ResolveSelectedRevision<PersonRevision>(
            transaction, selection with { TargetType = "person" }, "person", isNewGage, allowedPersonRevisionId, row => row.IsActive);
        if (selected is not null) return (selected.RevisionId, null);
        var currentPeople = ReadCurrentRows<PersonRevision>(transaction);
        PersonRevision? reusable;
        if (preserveEnteredPersonName)
        {
            // With name preservation, an existing gage keeps its earlier performer when the typed
            // name still matches that person's saved revision.
            var selectedHistorical = !isNewGage && allowedPersonRevisionId is not null
                ? ReadRows<PersonRevision>(transaction).SingleOrDefault(row => row.RevisionId == allowedPersonRevisionId) : null;
            if (selectedHistorical is not null && SameLabel(selectedHistorical.DisplayName, selection.DisplayName))
                return (selectedHistorical.RevisionId, null);
            // Two matches are enough to show the name is ambiguous. In that case the save is
            // refused rather than choosing one at random.
            var matches = currentPeople.Where(row => SameLabel(row.DisplayName, selection.DisplayName)).Take(2).ToArray();
            if (matches.Length > 1)
                throw new InvalidStoreCommandException("More than one saved person has this name. In Settings → Pick lists, give them distinct names or merge the duplicates before using this name for a new performer.");
            reusable = matches.SingleOrDefault();
        }
        else
        {
            // Without name preservation, the first person with the same label is reused, even when
            // several share it.
            reusable = currentPeople.FirstOrDefault(row => SameLabel(row.DisplayName, selection.DisplayName));
        }
        if (reusable is not null) return (reusable.RevisionId, null);
        var entityId = $"person:{Guid.NewGuid():D}";
        var person = new PersonRevision { RevisionId = NewRevisionId("person"), EntityId = entityId,
            ExternalKey = $"UI:PERSON:{entityId}", DisplayName = selection.DisplayName.Trim(), IsActive = true };
        InsertValidatedRow(transaction, commandId, person);
        return (person.RevisionId, null);
    }

    private T? ResolveSelectedRevision<T>(SqliteTransaction transaction, GageTermSelection selection,
        string expectedTargetType, bool isNewGage, string? allowedHistoricalRevisionId, Func<T, bool> active) where T : RegisterRow
    {
        // With no id, the caller falls back to matching or creating by label.
        if (string.IsNullOrWhiteSpace(selection.RevisionId)) return default;
        // A supplied target type must match exactly. An empty one skips the check.
        if (!string.IsNullOrWhiteSpace(selection.TargetType) && !StringComparer.Ordinal.Equals(selection.TargetType, expectedTargetType))
        {
            throw new InvalidStoreCommandException("The selected term has the wrong record type.");
        }
        var rows = ReadRows<T>(transaction);
        var row = rows.SingleOrDefault(candidate => StringComparer.Ordinal.Equals(candidate.RevisionId, selection.RevisionId));
        // Only people, organisations and places are resolved through saved rename records. The map
        // gives each revision id the row whose name is shown now.
        var names = typeof(T) == typeof(PersonRevision) || typeof(T) == typeof(OrganizationRevision)
            || typeof(T) == typeof(PlaceRevision) ? SavedTermNames.Current(rows, ReadRows<SavedTermChange>(transaction)) : null;
        var current = row is not null && names is not null ? names[row.RevisionId] : row;
        // The typed label may match either the selected row's own name or the name it currently
        // shows after a rename. Anything else means the screen is stale.
        if (row is null || (!SameLabel(DisplayName(row), selection.DisplayName) && !SameLabel(DisplayName(current!), selection.DisplayName)))
            throw new InvalidStoreCommandException("The selected term no longer matches the displayed value.");
        // When editing, the gage's existing assignment is kept under its saved name even if that
        // term is now retired or renamed.
        if (!isNewGage && row.RevisionId == allowedHistoricalRevisionId && SameLabel(DisplayName(row), selection.DisplayName)) return row;
        // A rename that led to a newer active revision redirects to it, but only when the screen
        // already shows the new name.
        if (current is not null && current.RevisionId != row.RevisionId && active(current))
        {
            if (!SameLabel(DisplayName(current), selection.DisplayName))
                throw new InvalidStoreCommandException("This name changed. Choose its current entry before saving.");
            return current;
        }
        // An unchanged assignment may still point at the row selected while the user edits the gage.
        if (!isNewGage && names is not null && allowedHistoricalRevisionId is not null && names.TryGetValue(allowedHistoricalRevisionId, out var historicalCurrent)
            && current?.RevisionId == historicalCurrent.RevisionId && !active(current!) && SameLabel(DisplayName(current!), selection.DisplayName))
            return rows.Single(r => r.RevisionId == allowedHistoricalRevisionId);
        var currentRevisionIds = ReadCurrentRows<T>(transaction);
        var isCurrentRow = currentRevisionIds.Any(candidate => StringComparer.Ordinal.Equals(candidate.RevisionId, row.RevisionId));
        // New gages, and edits that change the term, may only pick a row that is current and
        // active. Only the unchanged assignment of an existing gage is exempt.
        if (isNewGage || !StringComparer.Ordinal.Equals(row.RevisionId, allowedHistoricalRevisionId))
        {
            if (!isCurrentRow || !active(row))
                throw new InvalidStoreCommandException("A retired term cannot be newly selected. Type the value to create a new term or choose an active one.");
        }
        return row;
    }

    /// <summary>
    /// Statuses keep their label in Name and the other terms in DisplayName. Any other row type is
    /// rejected.
    /// </summary>
    private static string DisplayName(RegisterRow row) => row switch
    {
        StatusDefinitionRevision value => value.Name,
        PickListItemRevision value => value.DisplayName,
        PersonRevision value => value.DisplayName,
        PlaceRevision value => value.DisplayName,
        OrganizationRevision value => value.DisplayName,
        _ => throw new InvalidOperationException("The record is not a supported gage term."),
    };

    private (ScheduleRevision Schedule, DateOnly? DueDate) BuildSchedule(GageScheduleInput input,
        GageRevision gage, ScheduleRevision? existing, DateOnly? existingDueDate)
    {
        // Preserving copies the schedule unchanged under a new revision tied to this gage
        // revision. The due date carries over as well.
        if (input.PreserveExisting && existing is not null)
        {
            var preserved = existing with { RevisionId = NewRevisionId("schedule") };
            preserved.ExternalKey = $"UI:SCHEDULE:{gage.GageUuid:D}:{gage.RevisionId}";
            preserved.SupersedesRevisionId = existing.RevisionId;
            preserved.GageRevisionId = gage.RevisionId;
            return (preserved, existingDueDate);
        }
        // Paused schedules can only go through the preserve path above.
        if (existing?.PausedOn is not null)
            throw new InvalidStoreCommandException("Resume the paused schedule before editing its interval or dates. Other gage details can still be saved.");
        // A typed next due date wins. Without one, the due date comes from the last calibration
        // plus the interval. Other meanings have no due date.
        DateOnly? dueDate = input.Meaning == ScheduleMeaning.MustBeCalibrated ? input.NextDueDate : null;
        if (input.Meaning == ScheduleMeaning.MustBeCalibrated && input.NextDueDate is null
            && input.LastCalibrationDate is DateOnly last && input.IntervalValue is int interval)
            dueDate = AddInterval(last, interval, input.IntervalUnit);
        // Manual means the last date or the interval is missing, and the typed due date is stored.
        // When both are present, the kind is from_last_calibration, and any typed due date is
        // still the one returned.
        bool manualDue = input.Meaning == ScheduleMeaning.MustBeCalibrated &&
            (input.LastCalibrationDate is null || input.IntervalValue is null);
        // Calendar and pause settings always carry over from the existing schedule. Interval and
        // skip settings apply only to the two calibrated meanings. A null skip direction keeps the
        // old one, "none" clears it along with the skip calendar, and any other value replaces it.
        var schedule = new ScheduleRevision
        {
            RevisionId = NewRevisionId("schedule"), EntityId = existing?.EntityId ?? $"schedule:{gage.GageUuid:D}",
            ExternalKey = $"UI:SCHEDULE:{gage.GageUuid:D}:{gage.RevisionId}", SupersedesRevisionId = existing?.RevisionId,
            GageRevisionId = gage.RevisionId, Meaning = input.Meaning,
            CalendarAnchorDate = existing?.CalendarAnchorDate, CalendarOrdinal = existing?.CalendarOrdinal,
            CalendarWeekday = existing?.CalendarWeekday, PauseAfterPass = existing?.PauseAfterPass,
            ResumedAfterPassOn = existing?.ResumedAfterPassOn, Recurrence = existing?.Recurrence,
            PauseOnComplete = existing?.PauseOnComplete ?? false,
            PauseIntervalValue = existing?.PauseIntervalValue, PauseIntervalUnit = existing?.PauseIntervalUnit,
            ScheduleKind = input.Meaning == ScheduleMeaning.MustBeCalibrated
                ? manualDue ? "manual_due" : "from_last_calibration" : null,
            IntervalValue = input.Meaning is ScheduleMeaning.MustBeCalibrated or ScheduleMeaning.NeverCalibrated
                ? input.IntervalValue : null,
            IntervalUnit = input.Meaning is ScheduleMeaning.MustBeCalibrated or ScheduleMeaning.NeverCalibrated
                ? input.IntervalUnit : null,
            ManualDueDate = manualDue ? input.NextDueDate : null,
            ManualDueReason = manualDue ? "Shop-entered next due date" : null,
            SkipCalendarRevisionId = input.Meaning is ScheduleMeaning.MustBeCalibrated or ScheduleMeaning.NeverCalibrated
                && !StringComparer.Ordinal.Equals(input.SkipDirection, "none") ? existing?.SkipCalendarRevisionId : null,
            SkipDirection = input.Meaning is ScheduleMeaning.MustBeCalibrated or ScheduleMeaning.NeverCalibrated
                ? (input.SkipDirection is null
                    ? existing?.SkipDirection
                    : StringComparer.Ordinal.Equals(input.SkipDirection, "none") ? null : input.SkipDirection)
                : null,
        };
        // A calendar anchor or pause-after-pass rule requires a calibrated meaning, and the
        // resulting dates must pass validation.
        if (schedule.CalendarAnchorDate is not null || schedule.PauseAfterPass == true)
        {
            if (schedule.Meaning is not (ScheduleMeaning.MustBeCalibrated or ScheduleMeaning.NeverCalibrated))
                throw new InvalidStoreCommandException("Clear the advanced schedule rule before removing this schedule.");
            ScheduleDates.Validate(schedule);
        }
        return (schedule, dueDate);
    }
}
