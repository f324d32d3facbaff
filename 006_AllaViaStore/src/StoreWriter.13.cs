/*
 * Writes to a SQLite-backed register, with one exception: a static helper builds a separate sample
 * legacy database at a new path. The instance methods rename or merge saved people, companies and
 * places; save badge and job barcodes; save shop closure calendars; and resolve which calendar a
 * schedule uses. Each instance write uses the shared connection and disposed flag and runs in one
 * transaction. It demands record access, returns the earlier result when a request ID repeats,
 * writes an action log entry, then the revision rows and action targets, and commits through
 * CommitDomainCommand. No change is recorded if a check throws before that commit, because
 * disposing the uncommitted transaction rolls it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Builds the sample in a private temporary directory and copies it to targetPath only after
    /// the data is committed and the connection is closed. The target therefore never holds a
    /// half-written database. The sample has twelve instruments, labelled LEG-001 through LEG-012,
    /// each with one history row.
    /// </summary>
    public static void CreateSampleImportExample(
        string targetPath, DateOnly asOf)
    {
        // The path must be absolute and end in .db3, compared ignoring case, so "sample.DB3" is
        // accepted but a relative path is not.
        if (!System.IO.Path.IsPathFullyQualified(targetPath) ||
            !string.Equals(System.IO.Path.GetExtension(targetPath), ".db3",
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a full .db3 path for the sample import example.", nameof(targetPath));
        if (asOf == default)
            throw new ArgumentException("Choose the sample date.", nameof(asOf));
        // Refuses to replace anything already at the target, whether a file or a directory.
        if (File.Exists(targetPath) || Directory.Exists(targetPath))
            throw new IOException("The sample import example must be a new file.");

        // A fresh, uniquely named temporary directory per call keeps concurrent calls from sharing
        // a database file.
        var directory = Directory.CreateTempSubdirectory(
            "allavia-sample-import-").FullName;
        var database = System.IO.Path.Combine(directory, "sample.db3");
        try
        {
            // Pooling is off so that disposing the connection actually closes the file, which the
            // cleanup in the finally block needs before it can delete it.
            using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = database, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false
            }.ConnectionString))
            {
                connection.Open();
                // Schema and all twelve rows commit together; if any insert fails, nothing is
                // committed and the finally block removes the temporary file.
                using var transaction = connection.BeginTransaction();
                using (var create = connection.CreateCommand())
                {
                    create.Transaction = transaction;
                    create.CommandText =
                        "CREATE TABLE instruments(id INTEGER PRIMARY KEY,label TEXT,description TEXT,serial TEXT,due TEXT,interval TEXT,unit TEXT);\n" +
                        "CREATE TABLE history(id INTEGER PRIMARY KEY,instrument INTEGER,performed TEXT,result TEXT,completed INTEGER,person TEXT);";
                    create.ExecuteNonQuery();
                }

                // Each pass uses the loop counter as both the instrument id and the history id, so
                // history.instrument points back to the matching instrument row.
                for (var i = 1; i <= 12; i++)
                {
                    using var insert = connection.CreateCommand();
                    insert.Transaction = transaction;
                    insert.CommandText =
                        "INSERT INTO instruments VALUES($n,$id,'Outside micrometer',$serial,$due,'6','M');\n" +
                        "INSERT INTO history VALUES($n,$n,$last,'P',1,'Alex Morgan');";
                    insert.Parameters.AddWithValue("$n", i);
                    insert.Parameters.AddWithValue("$id", $"LEG-{i:000}");
                    insert.Parameters.AddWithValue("$serial", $"SAMPLE-LEG-{i:000}");
                    // Dates use the invariant yyyy-MM-dd format: due is three months after asOf
                    // and the last calibration is three months before it.
                    insert.Parameters.AddWithValue("$due", asOf.AddMonths(3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    insert.Parameters.AddWithValue("$last", asOf.AddMonths(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                    insert.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            // Runs after the using block has closed the connection, so the copied file is
            // complete; the parent directory is created if needed.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(targetPath)!);
            File.Copy(database, targetPath);
        }
        finally
        {
            // Removes the database and any SQLite journal or WAL sidecars; File.Delete does not
            // throw for files that were never created, and the directory must be empty for the
            // non-recursive delete.
            foreach (var item in new[] { database, database + "-journal", database + "-wal", database + "-shm" })
                File.Delete(item);
            Directory.Delete(directory);
        }
    }

    /// <summary>
    /// Returns the receipt ID "term-change:" plus the request GUID. An edit writes a renamed
    /// revision that supersedes the source. A merge writes an inactive revision of the source and
    /// records the destination as the entry kept. Both write a SavedTermChange receipt that makes a
    /// repeated request return the same ID.
    /// </summary>
    public string ChangeSavedTerm(
        ChangeSavedTermInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        if (!Guid.TryParse(input.RequestId, out var requestId))
            throw new InvalidStoreCommandException("A saved-name change needs a request ID.");
        if (input.Operation is not ("edit" or "merge"))
            throw new InvalidStoreCommandException("Choose Edit or Merge.");
        // Allowed pairs are person for owner or assignment; organization for owner, assignment,
        // manufacturer, calibrator or supplier; and place for assignment or storage_location.
        if ((input.Category, input.TargetType) is not (
                ("owner" or "assignment", "person") or
                ("owner" or "assignment" or "manufacturer" or "calibrator" or "supplier", "organization") or
                ("assignment" or "storage_location", "place")))
            throw new InvalidStoreCommandException("Only people, companies and places support Edit and Merge.");
        if (input.Operation == "edit" && input.KeepRevisionId != null)
            throw new InvalidStoreCommandException("Edit does not take an entry to merge into.");
        if (input.Operation == "merge" && input.DisplayName != null)
            throw new InvalidStoreCommandException("Merge uses the kept entry's name. Do not supply a new name.");
        if (input.Operation == "edit" && (string.IsNullOrWhiteSpace(input.DisplayName) ||
                input.DisplayName.Trim().Length > 200))
            throw new InvalidStoreCommandException("Enter a name between 1 and 200 characters.");
        if (input.Operation == "merge" && string.IsNullOrWhiteSpace(input.KeepRevisionId))
            throw new InvalidStoreCommandException("Choose the entry to keep.");
        // Normalizes before hashing, so braces or uppercase in the GUID and surrounding spaces in
        // the name do not make a retry look like a different request.
        input = input with { RequestId = requestId.ToString("D"), DisplayName = input.DisplayName?.Trim() };

        // SHA-256 over the JSON of the normalized input, stored on the receipt and compared when
        // the same request ID comes back.
        var requestHash = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(input))));
        var receiptId = "term-change:" + input.RequestId;
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, actor, true);
        var existingChanges = ReadRows<SavedTermChange>(transaction);
        // A replay with an identical hash returns the existing receipt and writes nothing; the
        // same ID with different content is rejected.
        var existing = existingChanges.SingleOrDefault(row => row.RevisionId == receiptId);
        if (existing != null)
        {
            if (existing.RequestHash != requestHash)
                throw new InvalidStoreCommandException("This request ID was already used for a different saved-name change.");
            transaction.Rollback();
            return receiptId;
        }

        var people = ReadRows<PersonRevision>(transaction);
        var companies = ReadRows<OrganizationRevision>(transaction);
        var places = ReadRows<PlaceRevision>(transaction);
        // Earlier validation limits TargetType to three values, so the default arm only ever
        // receives places.
        var rows = (IReadOnlyList<RegisterRow>)(input.TargetType switch
        {
            "person" => people,
            "organization" => companies,
            _ => places
        });
        // A revision counts as current only when no row of the same type names it in
        // SupersedesRevisionId.
        var superseded = rows.Select(r => r.SupersedesRevisionId)
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        // Resolves an ID to its single current row; a missing, duplicated or superseded ID means
        // the caller's view is stale.
        RegisterRow Current(string id)
        {
            var matches = rows.Where(r => r.RevisionId == id).ToArray();
            if (matches.Length != 1 || superseded.Contains(id))
                throw new InvalidStoreCommandException("This saved name changed. Reload both entries before trying again.");
            return matches[0];
        }

        var source = Current(input.RevisionId);
        Allowed(source, input.Category);
        // Manufacturer use further requires the organization's Kind to be manufacturer, compared
        // ignoring case.
        if (input.Category == "manufacturer" && source is OrganizationRevision companySource &&
            !StringComparer.OrdinalIgnoreCase.Equals(companySource.Kind, "manufacturer"))
            throw new InvalidStoreCommandException("This entry is not a manufacturer.");
        RegisterRow replacement;
        if (input.Operation == "edit")
        {
            // The new name is compared, ignoring case, with the trimmed label of every row of that
            // type that belongs to another entry, superseded rows included.
            if (rows.Any(r => r.EntityId != source.EntityId &&
                    string.Equals(SavedTermNames.Label(r).Trim(), input.DisplayName,
                    StringComparison.OrdinalIgnoreCase)))
                throw new InvalidStoreCommandException("Another entry already has that name. Use Merge to combine them.");
            // An edit copies every field of the source and changes only DisplayName.
            replacement = source switch
            {
                PersonRevision p => p with { DisplayName = input.DisplayName! },
                OrganizationRevision o => o with { DisplayName = input.DisplayName! },
                PlaceRevision pl => pl with { DisplayName = input.DisplayName! },
                _ => throw new InvalidOperationException()
            };
        }
        else
        {
            // The kept entry must also be current; both entries must pass Allowed for the same
            // category.
            var destination = Current(input.KeepRevisionId!);
            Allowed(destination, input.Category);
            if (source.EntityId == destination.EntityId)
                throw new InvalidStoreCommandException("Choose a different entry to keep.");
            if (SavedTermNames.Group(source) != SavedTermNames.Group(destination))
                throw new InvalidStoreCommandException("These entries have different types and cannot be merged.");

            // Walks up from the destination through each parent place. If the source entity
            // appears anywhere above it, the merge would put the source under itself. For example,
            // with Bench under Lab and Lab under Building, merging Building into Bench is
            // rejected. Seeing any entity twice also stops the walk, so an existing loop cannot
            // spin forever.
            if (destination is PlaceRevision destinationPlace)
            {
                var byEntity = SavedTermNames.Current(places, existingChanges);
                var cycle = new HashSet<string>(StringComparer.Ordinal);
                PlaceRevision? child = destinationPlace;
                while (child?.ParentPlaceRevisionId is { } parent)
                {
                    var parentChain = byEntity[parent];
                    if (parentChain.EntityId == source.EntityId || !cycle.Add(parentChain.EntityId))
                        throw new InvalidStoreCommandException("A place cannot be merged into one of its child locations.");
                    child = parentChain;
                }
            }

            // A merge leaves the destination untouched and retires the source by writing an
            // inactive copy of it, so history tied to the source's revisions stays in place.
            replacement = source switch
            {
                PersonRevision person => person with { IsActive = false },
                OrganizationRevision organization => organization with { IsActive = false },
                PlaceRevision place => place with { IsActive = false },
                _ => throw new InvalidOperationException()
            };
        }

        // Every field except these three is kept. The ExternalKey gets the operation and request
        // ID appended, so key K becomes "K:merge:<request GUID>".
        replacement = replacement with
        {
            RevisionId = NewRevisionId("term"),
            SupersedesRevisionId = source.RevisionId,
            ExternalKey = source.ExternalKey + ":" + input.Operation + ":" + input.RequestId
        };
        // For an edit, the kept entry is the new revision itself; for a merge, it is the
        // destination's current revision.
        var keep = input.Operation == "edit" ? replacement : Current(input.KeepRevisionId!);
        // Only the From and To columns matching the entry type are filled. RevisionId, EntityId
        // and ExternalKey all equal the receipt ID, which is what the replay lookup matches.
        var receipt = new SavedTermChange
        {
            RevisionId = receiptId, EntityId = receiptId, ExternalKey = receiptId,
            Operation = input.Operation, RequestHash = requestHash,
            FromPersonRevisionId = source is PersonRevision ? source.RevisionId : null,
            ToPersonRevisionId = keep is PersonRevision ? keep.RevisionId : null,
            FromOrganizationRevisionId = source is OrganizationRevision ? source.RevisionId : null,
            ToOrganizationRevisionId = keep is OrganizationRevision ? keep.RevisionId : null,
            FromPlaceRevisionId = source is PlaceRevision ? source.RevisionId : null,
            ToPlaceRevisionId = keep is PlaceRevision ? keep.RevisionId : null
        };
        var command = StoreSchema.InsertAction(connection, transaction, actor, "saved-term." + input.Operation,
            "1", null, "accepted", input.Operation == "edit"
                ? $"Name changed from {SavedTermNames.Label(source)} to {SavedTermNames.Label(keep)}."
                : $"Merged {SavedTermNames.Label(source)} into {SavedTermNames.Label(keep)}; kept destination details and original history.",
                input.RequestId);
        // The replacement and receipt are validated together before either row is inserted.
        ValidateSnapshot((replacement.GetType(), replacement), (typeof(SavedTermChange), receipt));
        // The replacement is inserted under its runtime type because its static type is only
        // RegisterRow.
        InsertRow(transaction, command, replacement.GetType(), replacement);
        InsertValidatedRow(transaction, command, receipt);
        // For an edit, source and kept entry are the same entity, so both targets name that entity
        // and the new revision.
        InsertActionTarget(transaction, command, source.GetType().Name, source.EntityId, replacement.RevisionId);
        InsertActionTarget(transaction, command, keep.GetType().Name, keep.EntityId, keep.RevisionId);
        // Saved-name rules are checked across the whole store inside the open transaction; a
        // failure here leaves the transaction uncommitted.
        StoreReader.ValidateSavedNames(connection);
        CommitDomainCommand(transaction);
        return receiptId;
    }

    /// <summary>
    /// Returns the saved barcode revision, or the stored one when the same request is repeated by
    /// the same recorder. The revision ID comes from the request GUID, and editing an existing
    /// barcode needs the revision the caller last loaded.
    /// </summary>
    public ScanCodeRevision SaveScanCode(ScanCodeInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // Length limits apply before trimming: up to 256 characters for the code and 240 for the
        // value, with no control characters in either.
        if (input.RequestId == Guid.Empty || input.Kind is not ("person" or "job") ||
            string.IsNullOrWhiteSpace(input.Code) || string.IsNullOrWhiteSpace(input.Value) ||
            input.Code.Length > 256 || input.Value.Length > 240 ||
            input.Code.Any(char.IsControl) || input.Value.Any(char.IsControl))
            throw new InvalidStoreCommandException(
                "Choose Employee badge or Job barcode, scan its code, and enter a name or job (up to 240 characters).");

        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, actor, false);
        const string acceptedKind = "scan-code.save";
        var revisionId = "scan-code:" + input.RequestId.ToString("D");
        // The hash covers the raw serialized input, so retrying with different spacing counts as
        // different details.
        var hash = AccessPasswords.Subject(JsonSerializer.Serialize(input));
        var current = ReadRows<ScanCodeRevision>(tx);
        var existing = current.SingleOrDefault(row => row.RevisionId == revisionId);
        if (existing != null)
        {
            // A replay must match the content hash and the recorder's Windows SID, machine name
            // and account revision; a match returns the stored row with nothing written.
            if (existing.RequestHash != hash || existing.RecorderWindowsSid != actor.WindowsSid ||
                existing.RecorderMachineName != actor.MachineName || existing.RecorderAccountRevisionId != actor.AccountRevisionId)
                throw new InvalidStoreCommandException("This barcode request already saved different details or a different recorder. Reload it before editing.");
            return existing;
        }
        // A null ExpectedRevisionId means a new barcode; otherwise that revision must exist.
        var previous = input.ExpectedRevisionId == null ? null :
            current.SingleOrDefault(row => row.RevisionId == input.ExpectedRevisionId) ?? throw new InvalidStoreCommandException(
                "The saved barcode version is missing. Reload the barcodes before saving.");
        // If any revision already supersedes the one being edited, someone else saved first.
        if (previous != null && current.Any(row => row.SupersedesRevisionId == previous.RevisionId))
            throw new InvalidStoreCommandException(
                "This barcode changed while you were editing. Reload it before saving.");
        var code = input.Code.Trim();
        // Only active codes of the same kind clash, compared ignoring case and excluding the
        // entity being edited. An active badge "AB12" blocks a new badge " ab12 " but not a job
        // barcode "AB12". Retiring skips the check.
        if (!input.IsRetired && this.ReadCurrentRows<ScanCodeRevision>(tx).Any(row =>
                !row.IsRetired && row.EntityId != previous?.EntityId && row.Kind == input.Kind &&
                StringComparer.OrdinalIgnoreCase.Equals(row.Code, code)))
            throw new InvalidStoreCommandException(
                "This barcode is already assigned for that purpose. Edit the existing barcode instead.");

        // A new barcode uses its revision ID as EntityId and ExternalKey; an edit inherits both
        // from the previous revision.
        var candidate = new ScanCodeRevision
        {
            RevisionId = revisionId, EntityId = previous?.EntityId ?? revisionId,
            ExternalKey = previous?.ExternalKey ?? revisionId,
            SupersedesRevisionId = previous?.RevisionId,
            Kind = input.Kind, Code = code, Value = input.Value.Trim(),
            IsRetired = input.IsRetired, RequestHash = hash,
            RecorderWindowsSid = actor.WindowsSid,
            RecorderMachineName = actor.MachineName,
            RecorderAccountRevisionId = actor.AccountRevisionId
        };
        var command = StoreSchema.InsertAction(connection, tx, actor, acceptedKind, "1", null,
            "accepted", candidate.Value, input.RequestId.ToString("D"));
        InsertValidatedRow(tx, command, candidate);
        InsertActionTarget(tx, command, nameof(ScanCodeRevision), candidate.EntityId, revisionId);
        CommitDomainCommand(tx);
        return candidate;
    }

    /// <summary>
    /// Saves a calendar revision plus one SkipCalendarDate row per closure, all under one action. A
    /// repeat of the same request by the same person returns the stored revision instead of writing
    /// again.
    /// </summary>
    public SkipCalendarRevision SaveShopCalendar(ShopCalendarInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        var name = OptionalShortText(input.Name, "Calendar name") ??
            throw new InvalidStoreCommandException("Enter a calendar name.");
        // Masks 0 through 126 pass and 127 or more fail, which the message ties to keeping at
        // least one working weekday; the direction must be forward or backward.
        if (input.RequestId == Guid.Empty || input.WeeklySkipDayMask is < 0 or >= 127 ||
            input.DefaultDirection is not ("forward" or "backward"))
            throw new InvalidStoreCommandException("Choose earlier or later adjustment and leave at least one working weekday.");
        // Duplicates are judged by LocalDate alone, so two labels on one date are rejected.
        if (input.Dates == null || input.Dates.Count > 5000 || input.Dates.Any(d => d == null) ||
            input.Dates.Select(d => d.LocalDate).Distinct().Count() != input.Dates.Count)
            throw new InvalidStoreCommandException("Use up to 5,000 different closure dates; remove duplicates before saving.");
        // Dates are sorted so the inserted rows and the replay comparison see the same order
        // whatever order the caller sent.
        var dates = input.Dates.OrderBy(d => d.LocalDate)
            .Select(d => new ShopClosureInput(d.LocalDate, OptionalShortText(d.Name, "Closure label"))).ToArray();
        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, actor, true);
        var current = ReadRows<SkipCalendarRevision>(tx);
        var previous = input.ExpectedRevisionId == null ? null :
            current.SingleOrDefault(c => c.RevisionId == input.ExpectedRevisionId) ??
            throw new InvalidStoreCommandException("The calendar version is missing. Reload before saving.");
        var id = "shop-calendar:" + input.RequestId.ToString("D");
        // Single throws unless exactly one current shop revision exists.
        var shopRevision = ReadCurrentRows<ShopRevision>(tx).Single().RevisionId;
        var existing = current.SingleOrDefault(c => c.RevisionId == id);
        var candidate = new SkipCalendarRevision
        {
            RevisionId = id, EntityId = previous?.EntityId ?? id,
            ExternalKey = previous?.ExternalKey ?? id,
            SupersedesRevisionId = previous?.RevisionId,
            ShopRevisionId = existing?.ShopRevisionId ?? shopRevision,
            Name = name, WeeklySkipDayMask = input.WeeklySkipDayMask,
            DefaultDirection = input.DefaultDirection, IsRetired = input.IsRetired
        };
        // Replay is checked before the staleness test, because the original save already
        // superseded the expected revision. Content, dates and the recording action's Windows SID
        // and account revision must all match the first save.
        if (existing != null)
        {
            using var check = connection.CreateCommand();
            check.Transaction = tx;
            check.CommandText = "SELECT a.actor_windows_sid, a.actor_account_revision_id FROM skip_calendar_revision c JOIN action_log a ON a.command_id=c.command_id WHERE c.revision_id=$id";
            check.Parameters.AddWithValue("$id", id);
            using var reader = check.ExecuteReader();
            if (existing != candidate || !dates.SequenceEqual(StoreReader.CalendarDates(id, ReadRows<SkipCalendarDate>(tx))) ||
                !reader.Read() || reader.GetString(0) != actor.WindowsSid ||
                (reader.IsDBNull(1) ? null : reader.GetString(1)) != actor.AccountRevisionId)
                throw new InvalidStoreCommandException("This calendar Save was already used with different content or a different person. Reload before editing.");
            return existing;
        }
        // The entity's current revision must still be the one the caller opened.
        if (previous != null && ReadCurrentRows<SkipCalendarRevision>(tx)
                .SingleOrDefault(c => c.EntityId == previous.EntityId)?.RevisionId != previous.RevisionId)
            throw new InvalidStoreCommandException("This calendar changed after you opened it. Your draft is kept; reload and review before saving.");
        // Active calendar names must be unique ignoring case; saving a retired calendar, or a
        // clash with a retired one, is allowed.
        if (ReadCurrentRows<SkipCalendarRevision>(tx).Any(c => c.EntityId != candidate.EntityId && !c.IsRetired && !input.IsRetired &&
                StringComparer.OrdinalIgnoreCase.Equals(c.Name, name)))
            throw new InvalidStoreCommandException("Another active calendar uses that name. Choose a distinct name.");
        var command = StoreSchema.InsertAction(connection, tx, actor, "shop.calendar", "1", null,
            "accepted", "Saved shop calendar for future calculations. Posted due dates and earlier evidence are unchanged.",
            input.RequestId.ToString("D"));
        InsertValidatedRow(tx, command, candidate);
        // Each date row's ID is the calendar revision ID plus the date in yyyy-MM-dd, unique
        // because duplicate dates were rejected above.
        foreach (var date in dates)
        {
            var dateId = id + ":" + date.LocalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            InsertValidatedRow(tx, command, new SkipCalendarDate
            {
                RevisionId = dateId, EntityId = dateId, ExternalKey = dateId,
                SkipCalendarRevisionId = id, LocalDate = date.LocalDate, Name = date.Name
            });
        }
        InsertActionTarget(tx, command, nameof(SkipCalendarRevision), candidate.EntityId, id);
        CommitDomainCommand(tx);
        return candidate;
    }

    /// <summary>
    /// Applies a calendar choice to a schedule. A null choice keeps the schedule as it is, and a
    /// choice with no calendar clears both calendar fields. Otherwise the schedule is linked to the
    /// chosen calendar after checks on meaning, currency and retirement.
    /// </summary>
    private ScheduleRevision SelectScheduleCalendar(
        SqliteTransaction tx, ScheduleRevision schedule, ScheduleRevision? existing,
        GageCalendarSelection? choice)
    {
        if (choice == null) return schedule;
        if (choice.Direction is not (null or "forward" or "backward"))
            throw new InvalidStoreCommandException("Calendar adjustment must use its default, earlier or later.");
        // Clearing happens before the meaning check, so any schedule can drop its calendar.
        if (choice.RevisionId == null)
            return schedule with { SkipCalendarRevisionId = null, SkipDirection = null };
        if (schedule.Meaning is not (ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated))
            throw new InvalidStoreCommandException("Choose Scheduled or Never calibrated to use a shop calendar.");

        var calendars = ReadRows<SkipCalendarRevision>(tx)
            .ToDictionary(c => c.RevisionId);
        if (!calendars.TryGetValue(choice.RevisionId, out var selected))
            throw new InvalidStoreCommandException("This calendar is no longer available. Reload the gage choices.");
        // A null Direction is kept as-is, which the message describes as the calendar's default.
        var source = schedule with { SkipCalendarRevisionId = selected.RevisionId,
            SkipDirection = choice.Direction };
        var effective = StoreReader.CurrentCalculationCalendar(source, calendars);
        var effectiveCalendar = calendars[effective.SkipCalendarRevisionId!];
        // The chosen revision must be the one the calculation currently resolves to; otherwise the
        // caller chose an outdated version.
        if (effectiveCalendar.RevisionId != selected.RevisionId)
            throw new InvalidStoreCommandException("This calendar changed. Reload and review its current settings before choosing it.");
        // A retired calendar is accepted only when the existing schedule already uses the same
        // calendar entity, so gages already using it can keep it.
        if (effectiveCalendar.IsRetired)
        {
            var currentId = existing?.SkipCalendarRevisionId;
            if (currentId == null || calendars[currentId].EntityId != effectiveCalendar.EntityId)
                throw new InvalidStoreCommandException("Retired calendars cannot be selected for new gages. Existing gages may keep using them.");
        }
        return effective;
    }

    /// <summary>
    /// Forwards to the five-parameter overload with null as the final argument.
    /// </summary>
    public static string CreateShop(string targetPath,
        string displayName, string timeZoneId, ActorSnapshot actor) =>
        CreateShop(targetPath, displayName, timeZoneId, actor, null);
}
