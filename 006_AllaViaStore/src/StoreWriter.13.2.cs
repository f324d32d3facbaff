using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Domain;
using Microsoft.Data.Sqlite;
using static AllaVia.Store.StoreCommands;

namespace AllaVia.Store;

/// <summary>One command–one validated effective-dated domain command–one durable action.</summary>
public sealed partial class StoreWriter : IDisposable
{
    public string ChangeSavedTerm(ChangeSavedTermInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        if (!Guid.TryParse(input.RequestId, out var requestId))
        {
            throw new InvalidStoreCommandException("A saved-name change needs a request ID.");
        }
        if (input.Operation is not ("edit" or "merge"))
        {
            throw new InvalidStoreCommandException("Choose Edit or Merge.");
        }
        // Each category allows only certain target types. An unknown category is refused.
        if (input.Category switch
            {
                "assignment" => input.TargetType is "person" or "place" or "organization",
                "owner" => input.TargetType is "person" or "organization",
                "storage_location" => input.TargetType is "place",
                "manufacturer" or "calibrator" or "supplier" => input.TargetType is "organization",
                _ => false,
            } is false)
        {
            throw new InvalidStoreCommandException("Only people, companies and places support Edit and Merge.");
        }
        if (input.Operation == "edit" && input.KeepRevisionId is not null)
        {
            throw new InvalidStoreCommandException("Edit does not take an entry to merge into.");
        }
        if (input.Operation == "merge" && input.DisplayName is not null)
        {
            throw new InvalidStoreCommandException("Merge uses the kept entry's name. Do not supply a new name.");
        }
        if (input.Operation == "edit" &&
            (string.IsNullOrWhiteSpace(input.DisplayName) || input.DisplayName.Trim().Length > 200))
        {
            throw new InvalidStoreCommandException("Enter a name between 1 and 200 characters.");
        }
        if (input.Operation == "merge" && string.IsNullOrWhiteSpace(input.KeepRevisionId))
        {
            throw new InvalidStoreCommandException("Choose the entry to keep.");
        }
        // Normalising the request ID and trimming the name before hashing means a retry that
        // differs only in GUID formatting or surrounding spaces gets the same hash and counts as
        // the same request.
        input = input with { RequestId = requestId.ToString("D"), DisplayName = input.DisplayName?.Trim() };
        var requestHash = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(input))));
        var receiptId = "term-change:" + input.RequestId;
        // With an immediate transaction, the write lock is taken before the request-ID lookup, so
        // two saves of one request cannot both miss the earlier row and both insert.
        using var tx = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(tx, actor, recordsWriterLease: true);
        var changes = ReadRows<SavedTermChange>(tx);
        var previous = changes.SingleOrDefault(row => row.ExternalKey == "term-change:" + input.RequestId);
        // Same request ID and same hash: this is a retry. Nothing is written, and the first call's
        // receipt comes back. Same ID with a different hash is refused.
        if (previous is not null)
        {
            if (previous.RequestHash != requestHash)
            {
                throw new InvalidStoreCommandException(
                    "This request ID was already used for a different saved-name change.");
            }
            tx.Rollback();
            return receiptId;
        }
        var people = ReadRows<PersonRevision>(tx);
        var organizations = ReadRows<OrganizationRevision>(tx);
        var places = ReadRows<PlaceRevision>(tx);
        var rows = input.TargetType switch
        {
            "person" => (IReadOnlyList<RegisterRow>)people,
            "organization" => organizations,
            _ => places,
        };
        // Only a revision that no other row supersedes is current. Read therefore rejects a stale
        // revision ID instead of editing an old version.
        var superseded = rows.Select(row => row.SupersedesRevisionId)
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal);
        RegisterRow Read(string target) =>
            (rows.SingleOrDefault(row => row.RevisionId == target && !superseded.Contains(row.RevisionId)) ??
             throw new InvalidStoreCommandException("This list changed. Reload before changing a saved name."));
        // A clash counts only against active, current entries of another entity, ignoring case.
        // Renaming an entity to a different casing of its own name is allowed.
        bool NameConflict(RegisterRow row, RegisterRow keeping) =>
            (row is PersonRevision or OrganizationRevision or PlaceRevision) &&
            !superseded.Contains(row.RevisionId) &&
            row.EntityId != keeping.EntityId && row.IsActive && string.Equals(
                row switch
                {
                    PersonRevision x => x.DisplayName,
                    OrganizationRevision x => x.DisplayName,
                    PlaceRevision x => x.DisplayName,
                    _ => throw new InvalidOperationException(),
                },
                input.DisplayName,
                StringComparison.OrdinalIgnoreCase);

        var source = Read(input.RevisionId);
        ValidateSavedNamePurpose(source);
        // The manufacturer category also requires the organization's kind to be manufacturer.
        if (input.Category == "manufacturer" && source is OrganizationRevision sourceOrg &&
            !string.Equals(sourceOrg.Kind, "manufacturer", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidStoreCommandException("This entry is not a manufacturer.");
        }
        RegisterRow kept;
        if (input.Operation == "edit")
        {
            if (rows.Any(row => NameConflict(row, source)))
            {
                throw new InvalidStoreCommandException(
                    "Another entry already has that name. Use Merge to combine them.");
            }
            kept = source switch
            {
                PersonRevision row => row with { DisplayName = input.DisplayName },
                OrganizationRevision row => row with { DisplayName = input.DisplayName },
                PlaceRevision row => row with { DisplayName = input.DisplayName },
                _ => throw new InvalidOperationException(),
            };
        }
        else
        {
            var destination = Read(input.KeepRevisionId!);
            ValidateSavedNamePurpose(destination);
            // Merging two revisions of the same entity is refused.
            if (source.EntityId == destination.EntityId)
            {
                throw new InvalidStoreCommandException("Choose a different entry to keep.");
            }
            if (SavedTermNames.Group(source) != SavedTermNames.Group(destination))
            {
                throw new InvalidStoreCommandException(
                    "These entries have different types and cannot be merged.");
            }
            // This walks up the kept place's parents. Reaching the source means the kept place
            // sits under it. The seen set ends the walk if the stored parent chain loops.
            if (destination is PlaceRevision ancestor)
            {
                var currentPlaces = SavedTermNames.Current(places, changes);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                while (ancestor.ParentPlaceRevisionId is { } parent)
                {
                    ancestor = currentPlaces[parent];
                    if (ancestor.EntityId == source.EntityId || !seen.Add(ancestor.EntityId))
                    {
                        throw new InvalidStoreCommandException(
                            "A place cannot be merged into one of its child locations.");
                    }
                }
            }
            // A merge writes an inactive new revision of the source. The kept entry is not
            // rewritten, so its details and history stay as they are.
            kept = source switch
            {
                PersonRevision row => row with { IsActive = false },
                OrganizationRevision row => row with { IsActive = false },
                PlaceRevision row => row with { IsActive = false },
                _ => throw new InvalidOperationException(),
            };
        }
        // The new revision supersedes the source. Its external key adds the operation and request
        // ID, so each request yields a distinct key.
        kept = kept with
        {
            RevisionId = NewRevisionId("term"),
            SupersedesRevisionId = source.RevisionId,
            ExternalKey = source.ExternalKey + ":" + input.Operation + ":" + input.RequestId,
        };
        // For a merge, the target is the kept entry's current revision, re-read here. It is not a
        // new row.
        var destinationRevision = input.Operation == "edit" ? kept : Read(input.KeepRevisionId!);
        var change = new SavedTermChange
        {
            RevisionId = receiptId,
            EntityId = receiptId,
            ExternalKey = receiptId,
            Operation = input.Operation,
            RequestHash = requestHash,
            FromPersonRevisionId = source is PersonRevision ? source.RevisionId : null,
            ToPersonRevisionId = destinationRevision is PersonRevision ? destinationRevision.RevisionId : null,
            FromOrganizationRevisionId = source is OrganizationRevision ? source.RevisionId : null,
            ToOrganizationRevisionId = destinationRevision is OrganizationRevision ? destinationRevision.RevisionId : null,
            FromPlaceRevisionId = source is PlaceRevision ? source.RevisionId : null,
            ToPlaceRevisionId = destinationRevision is PlaceRevision ? destinationRevision.RevisionId : null,
        };
        var commandId = StoreSchema.InsertAction(
            connection, tx, actor, "saved-term." + input.Operation, "1", null, "accepted",
            input.Operation == "edit"
                ? $"Name changed from {SavedTermNames.Label(source)} to {SavedTermNames.Label(destinationRevision)}."
                : $"Merged {SavedTermNames.Label(source)} into {SavedTermNames.Label(destinationRevision)}; kept destination details and original history.",
            input.RequestId, null);
        ValidateSnapshot((kept.GetType(), kept),
            (typeof(SavedTermChange), change));
        InsertRow(tx, commandId, kept.GetType(), kept);
        InsertValidatedRow(tx, commandId, change);
        InsertActionTarget(tx, commandId, source.GetType().Name, source.EntityId, kept.RevisionId);
        InsertActionTarget(
            tx, commandId, destinationRevision.GetType().Name,
            destinationRevision.EntityId, destinationRevision.RevisionId);
        // This check runs inside the open transaction. If it throws, the transaction is disposed
        // without committing and nothing is saved.
        StoreReader.ValidateSavedNames(connection);
        CommitDomainCommand(tx);
        // The receipt ID matches the one a retry returns.
        return change.RevisionId;
    }

    public SkipCalendarRevision SaveShopCalendar(ShopCalendarInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        var name = CleanName(input.Name, "Calendar name")
                   ?? throw new InvalidStoreCommandException("Enter a calendar name.");
        // The mask must be 0–126. 127 is all seven low bits set (every day skipped), and anything
        // higher is also refused. So every accepted value leaves at least one weekday clear.
        if (input.RequestId == Guid.Empty || input.WeeklySkipDayMask is < 0 or >= 127 ||
            input.DefaultDirection is not ("forward" or "backward"))
        {
            throw new InvalidStoreCommandException(
                "Choose earlier or later adjustment and leave at least one working weekday.");
        }
        // Duplicate dates would produce the same date row ID further down, so they are refused
        // here, as are null entries.
        if (input.Dates is null || input.Dates.Count > 5000 ||
            input.Dates.Any(d => d is null) ||
            input.Dates.Select(d => d.LocalDate).Distinct().Count() != input.Dates.Count)
        {
            throw new InvalidStoreCommandException(
                "Use up to 5,000 different closure dates; remove duplicates before saving.");
        }
        // Sorting makes the same set of dates in any input order compare equal in the replay check
        // below.
        var dates = input.Dates
            .OrderBy(d => d.LocalDate)
            .Select(d => new ShopClosureInput(d.LocalDate, CleanName(d.Name, "Closure label")))
            .ToArray();
        using var tx = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(tx, actor, recordsWriterLease: true);
        var calendars = ReadRows<SkipCalendarRevision>(tx);
        SkipCalendarRevision? previous = null;
        if (input.ExpectedRevisionId is not null)
        {
            previous = calendars.SingleOrDefault(c => c.RevisionId == input.ExpectedRevisionId) ??
                throw new InvalidStoreCommandException(
                    "The calendar version is missing. Reload before saving.");
        }
        // The revision ID comes from the request ID, so repeating a Save finds its own earlier
        // row.
        var id = "shop-calendar:" + input.RequestId.ToString("D");
        var shop = ReadCurrentRows<ShopRevision>(tx).Single();
        var shopRevisionId = shop.RevisionId;
        var original = calendars.SingleOrDefault(c => c.RevisionId == id);
        // On a replay, the original shop revision is reused so that a later shop change does not
        // make the equality check fail.
        var candidate = new SkipCalendarRevision
        {
            RevisionId = id,
            EntityId = previous?.EntityId ?? id,
            ExternalKey = previous?.ExternalKey ?? id,
            SupersedesRevisionId = previous?.RevisionId,
            ShopRevisionId = original?.ShopRevisionId ?? shopRevisionId,
            Name = name,
            WeeklySkipDayMask = input.WeeklySkipDayMask,
            DefaultDirection = input.DefaultDirection,
            IsRetired = input.IsRetired,
        };
        // A replay returns the stored row only when the fields, the dates, and the saving person's
        // SID and account revision all match. The transaction is never committed on this path.
        if (original is not null)
        {
            using var replay = connection.CreateCommand();
            replay.Transaction = tx;
            replay.CommandText = """
                SELECT a.actor_windows_sid, a.actor_account_revision_id FROM skip_calendar_revision c
                JOIN action_log a ON a.command_id=c.command_id WHERE c.revision_id=$id
                """;
            replay.Parameters.AddWithValue("$id", id);
            using var receipt = replay.ExecuteReader();
            if (original != candidate || !StoreReader.CalendarDates(id, ReadRows<SkipCalendarDate>(tx)).SequenceEqual(dates) ||
                !receipt.Read() || receipt.GetString(0) != actor.WindowsSid ||
                (receipt.IsDBNull(1) ? null : receipt.GetString(1)) != actor.AccountRevisionId)
            {
                throw new InvalidStoreCommandException(
                    "This calendar Save was already used with different content or a different person. Reload before editing.");
            }
            return original;
        }
        // The revision the user opened must still be the entity's current one. Otherwise another
        // save happened in between.
        if (previous is not null)
        {
            var currentRevision = ReadCurrentRows<SkipCalendarRevision>(tx)
                .SingleOrDefault(c => c.EntityId == previous.EntityId);
            if (currentRevision?.RevisionId != previous.RevisionId)
            {
                throw new InvalidStoreCommandException(
                    "This calendar changed after you opened it. Your draft is kept; reload and review before saving.");
            }
        }
        // Names must be unique only among active calendars. Saving a calendar as retired skips the
        // check.
        if (ReadCurrentRows<SkipCalendarRevision>(tx).Any(c => c.EntityId != candidate.EntityId && !c.IsRetired && !input.IsRetired &&
                               StringComparer.OrdinalIgnoreCase.Equals(c.Name, name)))
        {
            throw new InvalidStoreCommandException(
                "Another active calendar uses that name. Choose a distinct name.");
        }
        var commandId = StoreSchema.InsertAction(
            connection, tx, actor, "shop.calendar", "1", null, "accepted",
            "Saved shop calendar for future calculations. Posted due dates and earlier evidence are unchanged.",
            input.RequestId.ToString("D"), null);
        InsertValidatedRow(tx, commandId, candidate);
        foreach (var date in dates)
        {
            // Each date row ID is the calendar revision ID plus the date as yyyy-MM-dd. It is
            // unique because dates were made distinct above.
            var dateId = id + ":" + date.LocalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            InsertValidatedRow(tx, commandId, new SkipCalendarDate
            {
                RevisionId = dateId,
                EntityId = dateId,
                ExternalKey = dateId,
                SkipCalendarRevisionId = id,
                LocalDate = date.LocalDate,
                Name = date.Name,
            });
        }
        InsertActionTarget(tx, commandId, "SkipCalendarRevision", candidate.EntityId, id);
        CommitDomainCommand(tx);
        return candidate;
    }

    /// <summary>Validates a user-selected calendar server-side. Scheduled and neverCalibrated only; a retired value may keep an existing link but never receive a new one.</summary>
    private ScheduleRevision SelectScheduleCalendar(
        SqliteTransaction tx, ScheduleRevision schedule, ScheduleRevision? existing, GageCalendarSelection? choice)
    {
        // A missing choice leaves the schedule unchanged. A choice with no revision clears the
        // link for any schedule meaning.
        if (choice is null)
        {
            return schedule;
        }
        if (choice.Direction is not (null or "forward" or "backward"))
        {
            throw new InvalidStoreCommandException("Calendar adjustment must use its default, earlier or later.");
        }
        if (choice.RevisionId is null)
        {
            return schedule with { SkipCalendarRevisionId = null, SkipDirection = null };
        }
        if (schedule.Meaning is not (ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated))
        {
            throw new InvalidStoreCommandException(
                "Choose Scheduled or Never calibrated to use a shop calendar.");
        }
        var history = ReadRows<SkipCalendarRevision>(tx).ToDictionary(c => c.RevisionId);
        if (!history.TryGetValue(choice.RevisionId, out var selected))
        {
            throw new InvalidStoreCommandException(
                "This calendar is no longer available. Reload the gage choices.");
        }
        // The choice is projected to the calendar the calculation would actually use. If that
        // differs from the selected revision, the user picked an outdated version.
        var projected = StoreReader.CurrentCalculationCalendar(
            schedule with { SkipCalendarRevisionId = selected.RevisionId, SkipDirection = choice.Direction }, history);
        var current = history[projected.SkipCalendarRevisionId!];
        if (current.RevisionId != selected.RevisionId)
        {
            throw new InvalidStoreCommandException(
                "This calendar changed. Reload and review its current settings before choosing it.");
        }
        // A retired calendar is accepted only when the existing schedule already links to the same
        // calendar entity, under any revision of it.
        if (current.IsRetired)
        {
            string? currentEntity = existing?.SkipCalendarRevisionId is { } existingId &&
                history.TryGetValue(existingId, out var linked) ? linked.EntityId : null;
            if (!string.Equals(currentEntity, current.EntityId, StringComparison.Ordinal))
            {
                throw new InvalidStoreCommandException(
                    "Retired calendars cannot be selected for new gages. Existing gages may keep using them.");
            }
        }
        return projected;
    }

    /// <summary>Creates a .gkdb, seeds the first shop/actions, checks integrity and publishes atomically.</summary>
    public static string CreateShop(string targetPath, string displayName, string timeZoneId, ActorSnapshot actor)
        => CreateShop(targetPath, displayName, timeZoneId, actor, null);

    /// <summary>Creates and validates the new database, runs optional test publication proof, then checks and publishes it.</summary>
    internal static string CreateShop(
        string targetPath, string displayName, string timeZoneId, ActorSnapshot actor, Action? beforePublish)
    {
        ValidateActor(actor);
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length is < 1 or > 200)
        {
            throw new InvalidStoreCommandException("Enter a shop/database name of 1–200 characters.");
        }
        try
        {
            _ = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or
            InvalidTimeZoneException or ArgumentException)
        {
            throw new InvalidStoreCommandException("Choose a recognized shop time zone.", exception);
        }
        if (!System.IO.Path.IsPathFullyQualified(targetPath) ||
            !string.Equals(System.IO.Path.GetExtension(targetPath), ".gkdb", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidStoreCommandException("Choose a full local filename ending in .gkdb.");
        }
        var target = StorePathGuard.DemandLocal(targetPath);
        // This is checked again just before the move, because the target can appear while the new
        // file is being built.
        DemandNewRecoveryTarget(target);
        var parent = System.IO.Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(parent);
        // The working folder sits beside the target, so the final move is a rename on the same
        // volume.
        var workingDirectory = System.IO.Path.Combine(parent, ".allavia-new-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workingDirectory);
        var working = System.IO.Path.Combine(workingDirectory, "new-shop.gkdb");
        try
        {
        // The writer and transaction are disposed before validation, so the working file's
        // connection is released before it is checked and moved.
        using (var writer = Create(working, actor))
        using (var tx = writer.connection.BeginTransaction())
        {
            var shop = new ShopRevision
            {
                RevisionId = Guid.NewGuid().ToString("D"),
                EntityId = Guid.NewGuid().ToString("D"),
                ExternalKey = "local-shop",
                DisplayName = displayName.Trim(),
                TimeZoneId = timeZoneId,
                DueListHorizonDays = 30,
                IncludePastDue = true,
            };
            ValidateSnapshot((typeof(ShopRevision), shop));
            var commandId = StoreSchema.InsertAction(
                writer.connection, tx, actor, "shop.create", "1", null, "accepted", null, null, null);
            writer.InsertRow(tx, commandId, typeof(ShopRevision), shop);
            writer.InsertActionTarget(tx, commandId, "ShopRevision", shop.EntityId, shop.RevisionId);
            CommitDomainCommand(tx);
        }
            StoreFileValidation.ValidateFull(working);
            // The hook runs after validation and before the final target check, so a test can
            // create the target in between.
            beforePublish?.Invoke();
            DemandNewRecoveryTarget(target);
            // File.Move without overwrite throws if the target now exists, so an existing file is
            // never replaced.
            File.Move(working, target);
            return target;
        }
        finally
        {
            // The working file and its SQLite -wal and -shm companions are removed whether or not
            // publishing succeeded. After a successful move the main file is already gone.
            foreach (var gateway in new[] { working, working + "-wal", working + "-shm" })
            {
                // Cleanup errors are swallowed so they cannot hide the original exception or undo
                // a successful publish.
                try { File.Delete(gateway); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
            try { Directory.Delete(workingDirectory); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
