/*
 * Retires pick-list terms, turns gage-edit term selections into stored revision rows, and builds
 * calibration schedule revisions. A retirement reads the current revision in a short read-only
 * transaction, copies it under fresh identifiers and hands the copy to AppendCorrection. Each
 * Resolve method works inside the caller's transaction under one command id in three steps: honour
 * an explicit selected revision through ResolveSelectedRevision, else reuse an active current row
 * with the same label, else insert a new row through InsertValidatedRow. BuildSchedule either
 * carries an existing schedule onto a new gage revision or builds a new one from the input,
 * returning the next due date alongside it.
 */
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// The category must be one of GageTermCategories.All, and the category and target type
    /// together choose which revision type to read. A supported category with the wrong target
    /// type, such as "kind" with "person", falls through to the unsupported-type error.
    /// </summary>
    public string RetireGageTerm(RetireGageTermInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        if (!GageTermCategories.All.Contains(input.Category, StringComparer.Ordinal))
        {
            throw new InvalidStoreCommandException("The pick-list category is not supported.");
        }

        // Every branch marks the copy retired or inactive, so the row handed on differs from the
        // current one in that flag, its revision id, external key and superseded link. "owner"
        // and "assignment" each accept more than one target type, and each branch tests its own.
        RegisterRow current = input.Category switch
        {
            "status" when input.TargetType == "status" => Retired(
                ReadRequiredRevision<StatusDefinitionRevision>(input.RevisionId),
                row => row with { IsRetired = true }),
            "kind" or "measurement_unit" when input.TargetType == "pick_list_item" =>
                Retired(ReadRequiredRevision<PickListItemRevision>(input.RevisionId), row => row with { IsRetired = true }),
            "owner" when input.TargetType == "person" =>
                Retired(ReadRequiredRevision<PersonRevision>(input.RevisionId), row => row with { IsActive = false }),
            "calibrator" or "manufacturer" or "supplier" or "owner" when input.TargetType == "organization" =>
                Retired(ReadRequiredRevision<OrganizationRevision>(input.RevisionId), row => row with { IsActive = false }),
            "assignment" when input.TargetType == "person" =>
            Retired(ReadRequiredRevision<PersonRevision>(input.RevisionId), row => row with { IsActive = false }),
            "assignment" when input.TargetType == "place" =>
            Retired(ReadRequiredRevision<PlaceRevision>(input.RevisionId), row => row with { IsActive = false }),
            "storage_location" when input.TargetType == "place" =>
            Retired(ReadRequiredRevision<PlaceRevision>(input.RevisionId), row => row with { IsActive = false }),
            "assignment" when input.TargetType == "organization" =>
            Retired(ReadRequiredRevision<OrganizationRevision>(input.RevisionId), row => row with { IsActive = false }),
            _ => throw new InvalidStoreCommandException("The pick-list term type is not supported.")
        };

        // The correction row and the fixed reason text are passed together, so the reason is
        // stored with every retirement of every term type.
        return AppendCorrection(current, actor,
            "Term retired in Settings; historical references remain readable.");
    }

    /// <summary>
    /// The record copy through `with { }` is required because change returns the same instance it
    /// was given. Without the copy, the next lines would overwrite current's RevisionId and
    /// ExternalKey before current.ExternalKey and current.RevisionId are read for the new key and
    /// the superseded link.
    /// </summary>
    private static T Retired<T>(T current, Func<T, T> change) where T : RegisterRow
    {
        T next = (T)((RegisterRow)change(current) with
        {
            RevisionId = NewRevisionId("term"),
            // A key "K1" becomes "K1:RETIRED:" followed by 32 hex digits (GUID format "N" has no
            // hyphens), so retiring the same term twice still gives two distinct keys.
            ExternalKey = current.ExternalKey + ":RETIRED:" + Guid.NewGuid().ToString("N"),
            SupersedesRevisionId = current.RevisionId
        });
        return next;
    }

    /// <summary>
    /// The transaction exists only to read the current rows, and it is rolled back because nothing
    /// is written. A revision id that has been superseded or never existed gives null and raises
    /// the reload message. SingleOrDefault throws if two current rows share the id.
    /// </summary>
    private T ReadRequiredRevision<T>(string revisionId) where T : RegisterRow
    {
        using var transaction = connection.BeginTransaction();
        T? current = ReadRows<T>(transaction, currentOnly: true)
            .SingleOrDefault(candidate => StringComparer.Ordinal.Equals(candidate.RevisionId, revisionId));
        transaction.Rollback();
        return current ?? throw new InvalidStoreCommandException(
            "The term is no longer current. Reload Settings and try again.");
    }

    /// <summary>
    /// Before the generic lookup, a selected status revision that exists in any form is mapped to
    /// the status StoreReader reports as current for assignment. The selection moves onto that
    /// revision only when it is not retired and still shows the same label. This lets an edit that
    /// names an older revision of a live status land on its current revision.
    /// </summary>
    private StatusDefinitionRevision ResolveStatus(SqliteTransaction transaction, string commandId,
        GageTermSelection selection, bool participates, bool isNewGage, string? allowedHistoricalRevisionId)
    {
        string? selectedId = selection.RevisionId;
        if (selectedId is not null && ReadRows<StatusDefinitionRevision>(transaction, false)
            .Any(s => s.RevisionId == selectedId))
        {
            StatusDefinitionRevision selectedForAssignment =
                StoreReader.CurrentStatusForAssignment(connection, selectedId);
            if (!selectedForAssignment.IsRetired
                && SameLabel(selectedForAssignment.Name, selection.DisplayName))
            {
                selection = selection with { RevisionId = selectedForAssignment.RevisionId };
            }
        }

        StatusDefinitionRevision? selected = ResolveSelectedRevision<StatusDefinitionRevision>(
            transaction, selection, "status", isNewGage, allowedHistoricalRevisionId,
            row => !row.IsRetired);
        if (selected is not null) return selected;

        StatusDefinitionRevision? existing = ReadCurrentRows<StatusDefinitionRevision>(transaction)
            .FirstOrDefault(row => !row.IsRetired && SameLabel(row.Name, selection.DisplayName));
        if (existing is not null) return existing;
        // A new status gets a fresh entity GUID, and its colour depends only on whether it takes
        // part in the due list.
        string entityId = "status:" + Guid.NewGuid().ToString("D");
        var row = new StatusDefinitionRevision
        {
            RevisionId = NewRevisionId("status"),
            EntityId = entityId,
            ExternalKey = "UI:STATUS:" + entityId,
            Name = selection.DisplayName.Trim(),
            Color = participates ? "#26734D" : "#667487",
            ParticipatesInDueList = participates,
            IsRetired = false
        };
        // The insert runs under the caller's transaction and command id, so rolling back the gage
        // edit also removes the status created for it.
        InsertValidatedRow(transaction, commandId, row);
        return row;
    }

    /// <summary>
    /// The purpose string identifies the list. When no active list has that purpose, a list is
    /// created and attached to the only current shop. Single throws if there is no current shop or
    /// more than one.
    /// </summary>
    private PickListItemRevision ResolvePickListItem(SqliteTransaction transaction, string commandId,
        string purpose, string listName, GageTermSelection selection, bool isNewGage,
        string? allowedHistoricalRevisionId)
    {
        PickListItemRevision? selected = ResolveSelectedRevision<PickListItemRevision>(
            transaction, selection, "pick_list_item", isNewGage, allowedHistoricalRevisionId,
            row => !row.IsRetired);
        if (selected is not null) return selected;

        IReadOnlyList<PickListRevision> lists = ReadCurrentRows<PickListRevision>(transaction);
        var list = lists.FirstOrDefault(row => !row.IsRetired
            && StringComparer.Ordinal.Equals(row.Purpose, purpose));
        if (list is null)
        {
            ShopRevision shop = ReadCurrentRows<ShopRevision>(transaction).Single();
            list = new PickListRevision
            {
                RevisionId = NewRevisionId("pick-list"),
                EntityId = "pick-list:" + purpose,
                ExternalKey = "UI:PICK-LIST:" + purpose,
                ShopRevisionId = shop.RevisionId,
                Name = listName,
                Purpose = purpose,
                IsRetired = false
            };
            InsertValidatedRow(transaction, commandId, list);
        }

        // The items include retired entries of the list, so DisplayOrder places a new item after
        // all of them. For example, three items with one retired give the new item order 3.
        PickListItemRevision[] items = [.. ReadCurrentRows<PickListItemRevision>(transaction)
            .Where(row => StringComparer.Ordinal.Equals(row.PickListRevisionId, list.RevisionId))];
        PickListItemRevision? existing = items.FirstOrDefault(row => !row.IsRetired
            && SameLabel(row.DisplayName, selection.DisplayName));
        if (existing is not null) return existing;
        // The entity id and StableItemId come from two independent GUIDs.
        string itemId = "pick-list-item:" + Guid.NewGuid().ToString("D");
        var item = new PickListItemRevision
        {
            RevisionId = NewRevisionId("pick-list-item"),
            EntityId = itemId,
            ExternalKey = "UI:PICK-LIST-ITEM:" + itemId,
            PickListRevisionId = list.RevisionId,
            StableItemId = Guid.NewGuid().ToString("D"),
            DisplayName = selection.DisplayName.Trim(),
            DisplayOrder = items.Length,
            IsRetired = false
        };
        InsertValidatedRow(transaction, commandId, item);
        return item;
    }

    /// <summary>
    /// Organisations count as active through IsActive rather than a retired flag. Kind is used only
    /// when a row is created, so a label match of any kind is reused as it is.
    /// </summary>
    private OrganizationRevision ResolveOrganization(SqliteTransaction transaction, string commandId,
        GageTermSelection selection, string kind, bool isNewGage, string? allowedHistoricalRevisionId)
    {
        OrganizationRevision? selected = ResolveSelectedRevision<OrganizationRevision>(transaction,
            selection, "organization", isNewGage, allowedHistoricalRevisionId, row => row.IsActive);
        if (selected is not null) return selected;
        OrganizationRevision? existing = ReadCurrentRows<OrganizationRevision>(transaction)
            .FirstOrDefault(row => row.IsActive && SameLabel(row.DisplayName, selection.DisplayName));
        if (existing is not null) return existing;
        string entityId = "organization:" + Guid.NewGuid().ToString("D");
        var row = new OrganizationRevision
        {
            RevisionId = NewRevisionId("organization"), EntityId = entityId,
            ExternalKey = "UI:ORGANIZATION:" + entityId, DisplayName = selection.DisplayName.Trim(),
            Kind = kind, IsActive = true
        };
        InsertValidatedRow(transaction, commandId, row);
        return row;
    }

    /// <summary>
    /// Places follow the same rules as organisations: IsActive decides activity, a label match is
    /// reused whatever its kind, and kind applies only to a new row.
    /// </summary>
    private PlaceRevision ResolvePlace(SqliteTransaction transaction, string commandId,
        GageTermSelection selection, string kind, bool isNewGage, string? allowedHistoricalRevisionId)
    {
        PlaceRevision? selected = ResolveSelectedRevision<PlaceRevision>(transaction,
            selection, "place", isNewGage, allowedHistoricalRevisionId, row => row.IsActive);
        if (selected is not null) return selected;
        PlaceRevision? existing = ReadCurrentRows<PlaceRevision>(transaction)
            .FirstOrDefault(row => row.IsActive && SameLabel(row.DisplayName, selection.DisplayName));
        if (existing is not null) return existing;
        string entityId = "place:" + Guid.NewGuid().ToString("D");
        var row = new PlaceRevision
        {
            RevisionId = NewRevisionId("place"), EntityId = entityId,
            ExternalKey = "UI:PLACE:" + entityId, DisplayName = selection.DisplayName.Trim(),
            Kind = kind, IsActive = true
        };
        InsertValidatedRow(transaction, commandId, row);
        return row;
    }

    /// <summary>
    /// At most one element of the returned pair is set, and a missing or blank name gives (null,
    /// null). Without an explicit target type, ownership kind "employee" resolves to a person and
    /// any other kind to an organisation with kind "owner".
    /// </summary>
    private (string? PersonRevisionId, string? OrganizationRevisionId) ResolveOwner(
        SqliteTransaction transaction, string commandId, GageTermSelection? selection, string ownershipKind,
        bool isNewGage, string? allowedPersonRevisionId, string? allowedOrganizationRevisionId,
        bool preserveEnteredPersonName = false)
    {
        if (selection is null || string.IsNullOrWhiteSpace(selection.DisplayName))
        {
            return (null, null);
        }
        string targetType = selection.TargetType
            ?? (StringComparer.Ordinal.Equals(ownershipKind, "employee") ? "person" : "organization");
        if (StringComparer.Ordinal.Equals(targetType, "organization"))
        {
            var organization = ResolveOrganization(transaction, commandId,
                selection with { TargetType = "organization" }, "owner", isNewGage, allowedOrganizationRevisionId);
            return (null, organization.RevisionId);
        }
        if (!StringComparer.Ordinal.Equals(targetType, "person"))
        {
            throw new InvalidStoreCommandException("An owner must be a person or an organisation.");
        }

        PersonRevision? selectedPerson = ResolveSelectedRevision<PersonRevision>(
            transaction, selection with { TargetType = "person" }, "person", isNewGage, allowedPersonRevisionId,
            row => row.IsActive);
        if (selectedPerson is not null) return (selectedPerson.RevisionId, null);
        IReadOnlyList<PersonRevision> people = ReadCurrentRows<PersonRevision>(transaction);
        PersonRevision? matchingPerson;
        // When the entered name must be kept, an existing gage first keeps its allowed person
        // revision if that revision, current or not, shows the same label. Otherwise the name must
        // match at most one current person. Take(2) is enough to detect a duplicate, which raises
        // an error instead of picking one of them at random.
        if (preserveEnteredPersonName)
        {
            PersonRevision? explicitPerson = !isNewGage && allowedPersonRevisionId is not null
                ? ReadRows<PersonRevision>(transaction, false).SingleOrDefault(
                    row => StringComparer.Ordinal.Equals(row.RevisionId, allowedPersonRevisionId))
                : null;
            if (explicitPerson is not null && SameLabel(explicitPerson.DisplayName, selection.DisplayName))
                return (explicitPerson.RevisionId, null);
            PersonRevision[] matches = [.. people
                .Where(row => SameLabel(row.DisplayName, selection.DisplayName))
                .Take(2)];
            if (matches.Length > 1)
                throw new InvalidStoreCommandException(
                    "More than one saved person has this name. In Settings → Pick lists, give them distinct names or merge the duplicates before using this name for a new performer.");
            matchingPerson = matches.SingleOrDefault();
        }
        else
        {
            // The default path takes the first current person with the label and tolerates
            // duplicates. Neither path filters on IsActive, so an inactive person with a matching
            // name is reused.
            matchingPerson = people.FirstOrDefault(
                row => SameLabel(row.DisplayName, selection.DisplayName));
        }
        if (matchingPerson is not null) return (matchingPerson.RevisionId, null);
        // A person is created only when no selection resolved and no current person has the label.
        string entityId = "person:" + Guid.NewGuid().ToString("D");
        var created = new PersonRevision
        {
            RevisionId = NewRevisionId("person"), EntityId = entityId,
            ExternalKey = "UI:PERSON:" + entityId, DisplayName = selection.DisplayName.Trim(), IsActive = true
        };
        InsertValidatedRow(transaction, commandId, created);
        return (created.RevisionId, null);
    }

    /// <summary>
    /// Returns null when nothing was selected, so the caller falls back to matching or creating by
    /// label. Otherwise it returns the selected row, the row's newer active saved entry, or the
    /// gage's locked baseline, and throws when the selection no longer fits the displayed text or
    /// points at an inactive term.
    /// </summary>
    private T? ResolveSelectedRevision<T>(SqliteTransaction transaction, GageTermSelection selection,
        string expectedTargetType, bool isNewGage, string? allowedHistoricalRevisionId, Func<T, bool> active)
        where T : RegisterRow
    {
        if (string.IsNullOrWhiteSpace(selection.RevisionId)) return null;
        if (!string.IsNullOrWhiteSpace(selection.TargetType)
            && !StringComparer.Ordinal.Equals(selection.TargetType, expectedTargetType))
        {
            throw new InvalidStoreCommandException("The selected term has the wrong record type.");
        }

        IReadOnlyList<T> allRows = ReadRows<T>(transaction, false);
        T? row = allRows.SingleOrDefault(
            candidate => StringComparer.Ordinal.Equals(candidate.RevisionId, selection.RevisionId));
        // Only people, organisations and places have saved-name changes. The indexer that follows
        // expects SavedTermNames.Current to contain a key for every row id.
        Dictionary<string, T>? savedNames = typeof(T) == typeof(PersonRevision) || typeof(T) == typeof(OrganizationRevision)
            || typeof(T) == typeof(PlaceRevision)
                ? SavedTermNames.Current(allRows, ReadRows<SavedTermChange>(transaction, false))
                : null;
        T? currentSaved = row is null || savedNames is null
            ? row
            : savedNames[row.RevisionId];
        // The displayed text may match either the selected row or its current saved entry, so a
        // renamed term shown under its old or its new name passes this check.
        bool hasDisplayedName = row is not null
            && (SameLabel(DisplayName(row), selection.DisplayName)
                || (currentSaved is not null && SameLabel(DisplayName(currentSaved), selection.DisplayName)));
        if (row is null || !hasDisplayedName)
            throw new InvalidStoreCommandException("The selected term no longer matches the displayed value.");
        // An existing gage that keeps exactly its baseline revision, under the same label, gets it
        // back unchanged even if that revision is now retired or superseded.
        if (!isNewGage && row.RevisionId == allowedHistoricalRevisionId
            && SameLabel(DisplayName(row), selection.DisplayName))
            return row;
        // For example, "Acme" was renamed to "Acme Ltd". A selection showing "Acme Ltd" returns
        // the renamed active entry, while one still showing "Acme" throws and asks for the current
        // entry.
        if (currentSaved is not null && currentSaved.RevisionId != row.RevisionId && active(currentSaved))
        {
            if (!SameLabel(DisplayName(currentSaved), selection.DisplayName))
                throw new InvalidStoreCommandException("This name changed. Choose its current entry before saving.");
            return currentSaved;
        }
        // If the gage's baseline and the selection resolve to the same saved entry, and that entry
        // is inactive but shows the same label, the baseline row itself is returned rather than
        // the newly selected revision.
        if (!isNewGage && savedNames is not null && allowedHistoricalRevisionId is not null
            && savedNames.TryGetValue(allowedHistoricalRevisionId, out T? baseline)
            && currentSaved?.RevisionId == baseline.RevisionId
            && !active(currentSaved) && SameLabel(DisplayName(currentSaved), selection.DisplayName))
        {
            string historicalId = allowedHistoricalRevisionId;
            return allRows.Single(r => r.RevisionId == historicalId);
        }
        // Past the earlier returns, the row must be current and active. The only exception is the
        // revision the existing gage already references.
        bool isCurrentRow = ReadCurrentRows<T>(transaction)
            .Any(candidate => StringComparer.Ordinal.Equals(candidate.RevisionId, row.RevisionId));
        // An existing gage may keep referencing a historical superseded
        // owner/status/detail revision while the user edits unrelated fields.
        // A New Gage entry never has such a baseline.
        bool referencesLockedHistoricalRevision = !isNewGage
            && StringComparer.Ordinal.Equals(row.RevisionId, allowedHistoricalRevisionId);
        if (!isCurrentRow || !active(row))
        {
            if (!referencesLockedHistoricalRevision)
                throw new InvalidStoreCommandException(
                    "A retired term cannot be newly selected. Type the value to create a new term or choose an active one.");
        }

        return row;
    }

    /// <summary>
    /// Statuses keep their label in Name, and the other term types keep it in DisplayName. Any
    /// other row type throws.
    /// </summary>
    private static string DisplayName(RegisterRow row) => row switch
    {
        StatusDefinitionRevision value => value.Name,
        PickListItemRevision value => value.DisplayName,
        PersonRevision value => value.DisplayName,
        PlaceRevision value => value.DisplayName,
        OrganizationRevision value => value.DisplayName,
        _ => throw new InvalidOperationException("The record is not a supported gage term.")
    };

    /// <summary>
    /// The returned schedule is always tied to the given gage revision, and its external key
    /// combines the gage UUID with that revision id.
    /// </summary>
    private (ScheduleRevision Schedule, DateOnly? InitialCalibrationDate) BuildSchedule(
        GageScheduleInput input, GageRevision gage, ScheduleRevision? existing, DateOnly? existingDueDate)
    {
        // Preserving copies every setting, including pause and advanced rules, under a new
        // revision that supersedes the old one. The caller's existing due date is returned
        // untouched.
        if (input.PreserveExisting && existing is not null)
        {
            ScheduleRevision preserved = existing with
            {
                RevisionId = NewRevisionId("schedule"),
                ExternalKey = "UI:SCHEDULE:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId,
                SupersedesRevisionId = existing.RevisionId,
                GageRevisionId = gage.RevisionId
            };
            return (preserved, existingDueDate);
        }
        // A paused schedule can only be preserved. Rebuilding it from input would drop it, so the
        // user must resume it first.
        if (existing?.PausedOn is not null)
        {
            throw new InvalidStoreCommandException(
                "Resume the paused schedule before editing its interval or dates. Other gage details can still be saved.");
        }
        DateOnly? nextDueDate = null;
        // An entered next due date always wins. Only without one is it derived: last calibration
        // plus an interval of 6 months gives a date 6 months later, computed by AddInterval.
        if (input.Meaning == ScheduleMeaning.Scheduled)
        {
            nextDueDate = input.NextDueDate;
            if (nextDueDate is null && input.LastCalibrationDate is not null && input.IntervalValue is not null)
                nextDueDate = AddInterval(input.LastCalibrationDate.Value, input.IntervalValue.Value, input.IntervalUnit);
        }
        // With last date, interval and next date all given, the kind is from_last_calibration and
        // ManualDueDate stays null, although the entered next date is still returned. Missing
        // either the last date or the interval makes it manual_due holding the entered next date,
        // which may be null.
        bool manualDue = input.Meaning == ScheduleMeaning.Scheduled
            && (input.LastCalibrationDate is null
                || input.IntervalValue is null);
        // Calendar, pause and recurrence rules are always carried from the existing schedule.
        // Interval and skip fields survive only for HasCalibrationSchedule or NeverCalibrated. A
        // null skip direction keeps the existing one, "none" clears both direction and skip
        // calendar, and any other value is stored while keeping the existing skip calendar id.
        var schedule = new ScheduleRevision
        {
            RevisionId = NewRevisionId("schedule"),
            EntityId = existing?.EntityId ?? ("schedule:" + gage.GageUuid.ToString("D")),
            ExternalKey = "UI:SCHEDULE:" + gage.GageUuid.ToString("D") + ":" + gage.RevisionId,
            SupersedesRevisionId = existing?.RevisionId,
            GageRevisionId = gage.RevisionId,
            Meaning = input.Meaning,
            CalendarAnchorDate = existing?.CalendarAnchorDate,
            CalendarOrdinal = existing?.CalendarOrdinal,
            CalendarWeekday = existing?.CalendarWeekday,
            PauseAfterPass = existing?.PauseAfterPass,
            ResumedAfterPassOn = existing?.ResumedAfterPassOn,
            Recurrence = existing?.Recurrence,
            PauseOnComplete = existing?.PauseOnComplete ?? false,
            PauseIntervalValue = existing?.PauseIntervalValue,
            PauseIntervalUnit = existing?.PauseIntervalUnit,
            ScheduleKind = input.Meaning == ScheduleMeaning.Scheduled
                ? (manualDue ? "manual_due" : "from_last_calibration")
                : null,
            IntervalValue = input.Meaning is ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated
                ? input.IntervalValue : null,
            IntervalUnit = input.Meaning is ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated
                ? input.IntervalUnit : null,
            ManualDueDate = manualDue ? input.NextDueDate : null,
            ManualDueReason = manualDue ? "Shop-entered next due date" : null,
            SkipCalendarRevisionId = input.Meaning is ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated
                && !StringComparer.Ordinal.Equals(input.SkipDirection, "none")
                    ? existing?.SkipCalendarRevisionId : null,
            SkipDirection = input.Meaning is ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated
                ? input.SkipDirection is null
                    ? existing?.SkipDirection
                    : StringComparer.Ordinal.Equals(input.SkipDirection, "none")
                        ? null
                        : input.SkipDirection
                : null
        };
        // An advanced rule carried from the existing schedule blocks switching to a meaning
        // without a schedule. If the meaning still has one, ScheduleDates.Validate checks the
        // combination of rules.
        if (schedule.CalendarAnchorDate is not null || schedule.PauseAfterPass == true)
        {
            if (input.Meaning is not (ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated))
                throw new InvalidStoreCommandException(
                    "Clear the advanced schedule rule before removing this schedule.");
            ScheduleDates.Validate(schedule);
        }
        // The date returned is null unless the meaning is HasCalibrationSchedule.
        return (schedule, nextDueDate);
    }
}
