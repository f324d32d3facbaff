/*
 * Read-only queries over the SQLite calibration store. Each public method opens its own connection
 * and returns a view built mostly from current revisions. Most methods also open a deferred
 * transaction, so their reads share one snapshot. The numbering methods all go through
 * FindAvailableGageNumber, which gathers every stored human Gage ID and lets FindAvailableNumber
 * choose the first free candidate; the shown steps only read and reserve nothing. Scan resolution
 * collects gage identities from all revisions and aliases but reports only current revisions. The
 * history and library views join current rows to revision-keyed dictionaries, and calibration rows
 * whose gage or checker revision cannot be found are dropped.
 */
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Read-only store queries.</summary>
public static partial class StoreReader
{
    /// <summary>
    /// Finds the next printable Gage ID that no stored Gage revision already uses.
    /// </summary>
    internal static CertificateNumberPreview FindAvailableGageNumber(
        SqliteConnection connection,
        SqliteTransaction tx,
        string prefix,
        int width,
        long next,
        string? pattern = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the connection's active transaction;
        // leaving it unset makes ExecuteReader throw InvalidOperationException.
        command.Transaction = tx;
        // Every revision is read, not just current ones, so an ID held by any earlier revision of
        // any gage counts as taken.
        command.CommandText = "SELECT human_gage_id FROM gage_revision";
        // Matching ignores case, so a candidate that differs from a stored ID only by letter case
        // (for example "g-001" against "G-001") is skipped. Scan resolution, by contrast, matches
        // exact case.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                used.Add(reader.GetString(0));
            }
        }
        used.UnionWith(ReadRows<GageHumanIdAlias>(connection, false).Select(row => row.HumanGageId));
        // FindAvailableNumber receives the used set along with the prefix, width, starting
        // counter, pattern and the store's numbering date, and uses the set to pass over IDs that
        // are taken.
        CertificateNumberPreview preview = FindAvailableNumber(used, prefix, width, next, "gage", pattern, NumberingDate(connection));
        // The length is checked after generation because expanding the prefix or pattern decides
        // the final length. An over-long result throws rather than being truncated, so the caller
        // gets no preview.
        if (preview.Number.Length > 80)
        {
            throw new InvalidStoreCommandException("The numbered Gage ID exceeds 80 characters. Shorten the prefix or pattern before allocating an ID.");
        }
        return preview;
    }

    /// <summary>The generated printable Gage ID preview for the forward-only shared numbering counter; no state is reserved by reading it.</summary>
    public static CertificateNumberingView ReadGageNumbering(string path)
    {
        using SqliteConnection connection = Open(path);
        using SqliteTransaction tx = connection.BeginTransaction(deferred: true);
        // The view is read inside the deferred transaction. Disposing it without a commit just
        // ends the read.
        return ReadNumbering(connection, tx, "gage");
    }

    /// <summary>The current generated preview bound to its committed numbering revision without reserving state.</summary>
    public static GageNumberOffer? OfferGageNumber(string path)
    {
        using SqliteConnection connection = Open(path);
        using SqliteTransaction tx = connection.BeginTransaction(deferred: true);
        CertificateNumberingView view = ReadNumbering(connection, tx, "gage");
        // A problem reported in the view becomes an exception, so no offer is built from numbering
        // settings that cannot yield a valid ID.
        if (view.Problem is not null)
        {
            throw new InvalidStoreCommandException(view.Problem);
        }

        // With no committed numbering revision there is nothing to bind to, so null is returned.
        // Otherwise the offer pairs the revision id with the previewed number, so a later step can
        // see whether the numbering changed in between.
        return view.RevisionId is null ? null : new GageNumberOffer(view.RevisionId, view.Preview.Number);
    }

    /// <summary>Previews the next printable Gage ID for a local draft; it neither reserves state nor records an offer.</summary>
    public static CertificateNumberPreview PreviewGageNumbering(string path, CertificateNumberingInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Input is validated before the database is opened. The validated starting counter becomes
        // the first candidate number.
        long next = ValidateNumbering(input, "Gage");
        using SqliteConnection connection = Open(path);
        using SqliteTransaction tx = connection.BeginTransaction(deferred: true);
        // This is an optimistic check: the current "gage" sequence revision must be the one the
        // draft was based on. When no sequence exists, the null from ?. matches only a draft whose
        // ExpectedRevisionId is also null.
        if (NumberingSequence(Current(ReadRows<NumberSequenceRevision>(connection, false)), "gage")?.RevisionId != input.ExpectedRevisionId)
        {
            throw new InvalidStoreCommandException("Gage numbering changed after you opened Settings. Reload and review your choices.");
        }

        // The draft's prefix, width and pattern are used here instead of the stored ones, so the
        // preview reflects unsaved choices.
        return FindAvailableGageNumber(connection, tx, input.Prefix, input.PadWidth, next, input.Pattern);
    }

    /// <summary>Resolves a scanned or entered human Gage ID, or an already-supported AllaVia identity code, through current and compatibility history without renumbering anything.</summary>
    public static GageScanResult ResolveGageScan(string path, string input)
    {
        // Blank input, or input over 256 characters, is rejected before any database access.
        if (string.IsNullOrWhiteSpace(input) || input.Length > 256)
        {
            return new GageScanResult("invalid", null, null, false, "Enter a gage ID or AllaVia identity code (up to 256 characters).");
        }
        // Invalid means the text was read as an identity code of an unsupported form. Only Valid
        // supplies a GageUuid; any other kind leaves identityCodeGage null, and the text is then
        // treated as a human Gage ID.
        GageIdentityCode.Parsed identityCode = GageIdentityCode.Parse(input);
        if (identityCode.Kind == GageIdentityCode.Kind.Invalid)
        {
            return new GageScanResult("invalid", null, null, false, "This AllaVia identity code is not supported. Try the printed gage ID instead.");
        }
        Guid? identityCodeGage = identityCode.Kind == GageIdentityCode.Kind.Valid ? identityCode.GageUuid : null;
        using SqliteConnection connection = Open(path);
        using SqliteTransaction tx = connection.BeginTransaction(deferred: true);
        IReadOnlyList<GageRevision> allRevisions = ReadRows<GageRevision>(connection, false);
        IReadOnlyList<GageRevision> current = Current(allRevisions);
        // A valid identity code names exactly one gage. Typed text instead collects every gage
        // whose current or earlier revision carried that exact ID (case-sensitive), so a
        // renumbered gage still resolves by its old ID.
        HashSet<Guid> identities = identityCodeGage is Guid gageUuid
            ? [gageUuid]
            : allRevisions.Where(row => StringComparer.Ordinal.Equals(row.HumanGageId, input)).Select(row => row.GageUuid).ToHashSet();
        if (identityCodeGage is null)
        {
            // Alias rows are consulted only for typed IDs, never for identity codes.
            identities.UnionWith(ReadRows<GageHumanIdAlias>(connection, false)
                .Where(row => StringComparer.Ordinal.Equals(row.HumanGageId, input))
                .Select(row => row.GageUuid));
        }
        // Identities are mapped to current revisions. For example, a gage once "G-7" and now
        // "G-12" is found by "G-7" but reported as "G-12".
        GageRevision[] matches = current.Where(row => identities.Contains(row.GageUuid)).ToArray();
        if (matches.Length == 0)
        {
            return new GageScanResult("notFound", null, null, false, "No matching gage in this database. Check the exact ID (including letter case) and the open database.");
        }
        // More than one current gage matches, for example when one gage's old ID is now another
        // gage's current ID.
        if (matches.Length != 1)
        {
            return new GageScanResult("ambiguous", null, null, false, "This ID is used by more than one gage in current or previous records. Select the intended gage from the list.");
        }
        GageRevision match = matches[0];
        // The match counts as a previous ID only for typed input that differs from the current ID.
        // Identity codes never set it.
        bool previous = identityCodeGage is null && !StringComparer.Ordinal.Equals(match.HumanGageId, input);
        return new GageScanResult(
            "matched",
            match.GageUuid,
            match.HumanGageId,
            previous,
            previous ? $"Matched a previous ID. Current gage ID: {match.HumanGageId}." : $"Gage: {match.HumanGageId}.");
    }

    /// <summary>
    /// An "after-pass" pause gives no due date. Otherwise the date is returned when there is no
    /// schedule or the schedule means DueOn; any other meaning gives null.
    /// </summary>
    static DateOnly? CurrentScheduleDue(ScheduleRevision? schedule, DateOnly? date) =>
        schedule?.PauseKind == "after-pass" ? null : schedule is null or { Meaning: ScheduleMeaning.Scheduled } ? date : null;

    /// <summary>Read-only shared submitted calibration history.</summary>
    public static ShopCalibrationHistoryView ReadCalibrationHistory(string path)
    {
        using var connection = Open(path);
        var calibrations = Current(ReadRows<CalibrationRevision>(connection));
        // Keyed by every revision, not only current ones, so each calibration resolves to the gage
        // revision it was recorded against.
        var gages = ReadRows<GageRevision>(connection)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var people = ReadRows<PersonRevision>(connection)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var organizations = ReadRows<OrganizationRevision>(connection)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var attribution = ReadCalibrationAttribution(
            connection,
            calibrations.Select(row => row.RevisionId));
        var history = calibrations
            .Where(row => gages.ContainsKey(row.GageRevisionId))
            .Select(calibration =>
            {
                var gage = gages[calibration.GageRevisionId];
                attribution.TryGetValue(calibration.RevisionId, out var action);
                return new ShopCalibrationHistoryRecord
                {
                    RevisionId = calibration.RevisionId,
                    GageUuid = gage.GageUuid,
                    HumanGageId = calibration.FrozenHumanGageId ?? gage.HumanGageId,
                    Description = calibration.FrozenDescription ?? gage.Description,
                    State = calibration.State,
                    PerformedOn = calibration.PerformedOn,
                    PerformedBy = RevisionDisplay(calibration.TechnicianPersonRevisionId, people)
                        ?? RevisionDisplay(calibration.ProviderOrganizationRevisionId, organizations),
                    Provider = RevisionDisplay(calibration.ProviderOrganizationRevisionId, organizations),
                    RecordedAtUtc = calibration.RecordedAtUtc,
                    RecordedBy = action?.ActorDisplayName ?? "Imported record",
                    WorkType = calibration.WorkType,
                    AsFoundCondition = calibration.AsFoundCondition,
                    Outcome = calibration.Outcome,
                    CertificateNumber = calibration.CertificateNumber,
                    ActualHours = calibration.ActualHours,
                    ActualCost = calibration.ActualCost,
                    Findings = calibration.Findings,
                    NextDueDate = calibration.DueDateAtCompletion
                };
            })
            .OrderByDescending(row => row.PerformedOn)
            .ThenByDescending(row => row.RecordedAtUtc)
            .ThenBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new ShopCalibrationHistoryView(history);
    }

    /// <summary>Read-only shared procedure library and reverse usage. No binary PDF bytes are included.</summary>
    public static ProcedureLibraryView ReadProcedureLibrary(string path)
    {
        using SqliteConnection connection = Open(path);
        // All procedure revisions are kept, because gage links may point at an older revision of a
        // procedure.
        IReadOnlyList<ProcedureRevision> procedureRows = ReadRows<ProcedureRevision>(connection, false);
        IReadOnlyList<ProcedureRevision> procedures = Current(procedureRows);
        var byRevision = procedureRows.ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        IReadOnlyList<GageRevision> currentGages = Current(ReadRows<GageRevision>(connection, false));
        var gagesByRevision = currentGages.ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // Only links from current gage revisions survive, so links held by superseded gage
        // revisions are left out.
        GageProcedureLink[] links = ReadRows<GageProcedureLink>(connection, false).Where(row => gagesByRevision.ContainsKey(row.GageRevisionId)).ToArray();
        // Each procedure lists the gages linked to any revision of the same entity. The final flag
        // is true only when the link targets this exact revision, for example a gage still linked
        // to revision A when B is current.
        return new ProcedureLibraryView([.. procedures.Select(procedure => new ProcedureLibraryRecord
        {
            EntityId = procedure.EntityId,
            RevisionId = procedure.RevisionId,
            ProcedureIdentity = procedure.ProcedureIdentity,
            RevisionCode = procedure.RevisionCode,
            Title = procedure.Title,
            EffectiveDate = procedure.EffectiveDate,
            RetiredDate = procedure.RetiredDate,
            MediaType = procedure.MediaType,
            Text = ReadProcedureText(connection, procedure),
            SourceNote = ReadProcedureSourceNote(connection, procedure, null),
            EditableText = HasEditableProcedureText(connection, procedure, null),
            ByteLength = ProcedureContentLength(connection, procedure),
            Gages = [.. links
                .Where(link => byRevision.TryGetValue(link.ProcedureRevisionId, out ProcedureRevision? linkedProcedure) && linkedProcedure.EntityId == procedure.EntityId)
                .Select(link => (Link: link, Gage: gagesByRevision[link.GageRevisionId]))
                .Select(row => new ProcedureGageRecord(row.Gage.GageUuid, row.Gage.HumanGageId, row.Gage.Description, row.Link.Purpose,
                    byRevision[row.Link.ProcedureRevisionId].RevisionCode, row.Link.ProcedureRevisionId == procedure.RevisionId))
                .OrderBy(gage => gage.HumanGageId, StringComparer.OrdinalIgnoreCase)],
        })
        .OrderBy(row => row.ProcedureIdentity, StringComparer.OrdinalIgnoreCase)
        .ThenByDescending(row => row.EffectiveDate)
        .ThenBy(row => row.RevisionCode, StringComparer.OrdinalIgnoreCase)]);
    }

    /// <summary>Read-only shared gage register as of the given date.</summary>
    public static GageRegisterView ReadGageRegister(string path, DateOnly asOf)
    {
        using SqliteConnection connection = Open(path);
        using SqliteTransaction transaction = connection.BeginTransaction(deferred: true);
        // The connection overload does the work while the deferred transaction opened here stays
        // active.
        return ReadGageRegister(connection, asOf);
    }
}
