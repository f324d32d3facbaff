/*
 * Serves read-only views of a gage store: the access policy with its accounts and rules, a gage's
 * advanced due-date schedule, reviews of proposed schedule changes, and calibration certificate
 * history with stored PDFs. Each public entry point opens its own connection, and most of them
 * read inside a deferred transaction so that related rows come from one consistent state.
 * ReviewScheduleChange sits at the centre. It rebuilds the schedule context, checks the request
 * against the gage's custody and pause state, and works out the proposed schedule, dates and
 * impact text. It then serializes all of this into a subject value. Certificate reads check PDF
 * bytes against their stored SHA-256 before returning them.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Security.Cryptography;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Thrown by DemandCalibrationStartAllowed when the gage's latest effective status makes it
    /// retired.
    /// </summary>
    internal const string RetiredCalibrationMessage = "This gage is retired. It must be reactivated first.";

    /// <summary>
    /// Uses the single current policy revision. With none, mode falls back to "open" and the view
    /// reports that no policy exists. Any mode other than the three known ones throws, so an
    /// unrecognised policy locks access. Accounts are read only on request, ordered by username,
    /// and each is paired with its authority row if it has one.
    /// </summary>
    public static AccessStateView ReadAccessState(string path, bool includeAccounts = false)
    {
        using var connection = Open(path); var paths = ReadRows<AccessPolicyRevision>(connection);
        // SingleOrDefault throws if Current() leaves more than one policy revision, so two active
        // policies never resolve silently to one.
        var active = paths.Current().SingleOrDefault(); var mode = active?.Mode ?? "open";
        if (mode is not ("open" or "approvals" or "accounts")) throw new InvalidStoreCommandException("The access policy is not supported; access is locked.");
        var authorities = ReadRows<AccessAccountAuthority>(connection);
        // Password and business rules are resolved against the active revision, which may be null.
        // The authority lookup throws if two authority rows point at the same account revision.
        return new AccessStateView(mode, active?.RevisionId, active is not null, includeAccounts ? ReadRows<AccessAccountRevision>(connection).Current().OrderBy(a => a.Username).Select(a => AccountView(a, authorities.SingleOrDefault(r => r.AccountRevisionId == a.RevisionId))).ToArray() : [], PasswordRules.Resolve(active, ReadRows<AccessPasswordRules>(connection)), BusinessRules.Resolve(active, ReadRows<AccessBusinessRules>(connection)));
    }

    /// <summary>
    /// An account without an authority row is shown as neither owner nor user administrator.
    /// </summary>
    internal static AccessAccountView AccountView(AccessAccountRevision a, AccessAccountAuthority? authority = null) =>
            new(a.EntityId, a.RevisionId, a.Username, a.DisplayName, a.Role, a.Disabled,
                authority?.IsOwner ?? false, authority?.CanAdministerUsers ?? false);

    public static AdvancedScheduleView ReadAdvancedSchedule(string path, Guid uuid)
    {
        // The deferred transaction keeps the gage, schedule and shop reads on one snapshot.
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        return AdvancedScheduleContext(connection, uuid);
    }

    /// <summary>
    /// Looks up the schedule row tied to the gage's current revision exactly, so a schedule saved
    /// for an older gage revision does not count. "Today" comes from the single shop row's time
    /// zone. The returned copy has ChangeRequestHash set to null.
    /// </summary>
    private static AdvancedScheduleView AdvancedScheduleContext(SqliteConnection connection, Guid uuid)
    {
        var gage = ReadGageRecord(connection, uuid).Current;
        var schedule = ReadRows<ScheduleRevision>(connection, currentOnly: true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId)
            ?? throw new InvalidStoreCommandException("Save an interval on this gage before using advanced scheduling.");
        var today = ShopClock.Today(ReadRows<ShopRevision>(connection, currentOnly: true).Single().TimeZoneId);
        return new AdvancedScheduleView(gage.HumanGageId, gage.RevisionId, schedule with { ChangeRequestHash = null }, today, gage.NextDueDate);
    }

    public static ScheduleChangeReview PreviewScheduleChange(string path, ScheduleChangeInput input)
    {
        // Only reads; the review is computed and returned, and nothing is written.
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        return ReviewScheduleChange(connection, input);
    }

    /// <summary>
    /// Validates the request and refuses a stale gage revision. It then branches on Kind: configure
    /// replaces calendar rules, pause records a storage pause, and resume posts a recalculated due
    /// date. Every refusal throws InvalidStoreCommandException with a message for the user. The
    /// same connection is used throughout, so callers that save the change can review it inside
    /// their own transaction.
    /// </summary>
    internal static ScheduleChangeReview ReviewScheduleChange(SqliteConnection connection, ScheduleChangeInput input)
    {
        // The reason is required for every kind and is capped at 5,000 characters.
        if (input.RequestId == Guid.Empty || input.Kind is not ("configure" or "pause" or "resume") || string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5000)
            throw new InvalidStoreCommandException("Choose a schedule action and give its reason (up to 5,000 characters).");
        var ctx = AdvancedScheduleContext(connection, input.GageUuid);
        var before = ctx.Schedule;
        // Optimistic check: the caller must have reviewed the same gage revision that is current
        // now.
        if (ctx.GageRevisionId != input.GageRevisionId) throw new InvalidStoreCommandException("The gage changed. Refresh its schedule before reviewing this change.");
        // Only Scheduled or Never calibrated schedules take advanced rules. The one exception is
        // configuring a paused schedule to end its pause without extension, so a pause can still
        // be cleared whatever the meaning.
        if (before.Meaning is not (ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated) && !(input.Kind == "configure" && input.EndPauseWithoutExtension && before.PausedOn is not null))
            throw new InvalidStoreCommandException("Set Scheduled or Never calibrated with an interval before choosing advanced rules.");
        // due starts as the currently posted due date. raw and resume stay null unless a branch
        // computes them.
        var schedule = before; DateOnly? raw = null, due = ctx.DueDate, resume = null;
        var calendars = ReadRows<SkipCalendarRevision>(connection).ToDictionary(r => r.RevisionId);
        var closedRows = ReadRows<SkipCalendarDate>(connection);
        string impact = "Rule changes apply to future calculations. The currently posted due date stays unchanged.";
        // && binds tighter than ||, so this refuses end-pause when the kind is not configure, and
        // also when the schedule is not paused.
        if (input.EndPauseWithoutExtension && input.Kind is not "configure" || input.EndPauseWithoutExtension && before.PausedOn is null)
            throw new InvalidStoreCommandException("End pause without extending the date is available when changing a paused schedule's rules.");
        if (input.Kind == "configure")
        {
            if (before.PausedOn is not null && !input.EndPauseWithoutExtension) throw new InvalidStoreCommandException("Resume this gage first, or choose End pause without extending the due date to review its rules. Its status will stay unchanged.");
            if (ScheduleDates.HasLegacyRules(before) && !input.ReplaceLegacyRules) throw new InvalidStoreCommandException("Confirm replacing the imported rules. Their original values stay in history.");
            // Interval fields carry over from before. Every pause field and Recurrence is cleared,
            // so configure always leaves an unpaused schedule.
            schedule = before with { CalendarAnchorDate = input.CalendarAnchorDate, CalendarOrdinal = input.CalendarOrdinal, CalendarWeekday = input.CalendarWeekday, PauseAfterPass = input.PauseAfterPass, Recurrence = null, PauseOnComplete = false, PauseIntervalValue = null, PauseIntervalUnit = null, PausedOn = null, PauseKind = null, PauseReason = null, PausedDueDate = null };
            // Validation is skipped only when ending a pause on a schedule whose interval is
            // unusable (for example IntervalValue 0). In that case no calendar anchor, ordinal,
            // weekday or pause-after-pass may be added.
            if (!input.EndPauseWithoutExtension || schedule.IntervalValue is > 0 && schedule.IntervalUnit is ("days" or "weeks" or "months" or "years")) ScheduleDates.Validate(schedule);
            else if (input.CalendarAnchorDate is not null || input.PauseAfterPass || input.CalendarOrdinal is not null || input.CalendarWeekday is not null)
                throw new InvalidStoreCommandException("End the pause without adding a fixed-calendar rule, then set a valid interval before choosing advanced rules.");
            if (input.EndPauseWithoutExtension)
            {
                impact = $"The pause will end without extending the due date ({due?.ToString("yyyy-MM-dd") ?? "not recorded"}). The gage's status stays unchanged. Review its interval and calendar before the next calibration.";
                // If due is null the lifted comparison is false, so no overdue note is added.
                if (due < ctx.Today) impact += " That date is already overdue.";
            }
            else
            {
                // The next date is computed from today under the new rules. It serves only as an
                // example; the posted due date in due stays unchanged.
                raw = ScheduleDates.RawNext(ctx.Today, schedule);
                var calculation = CurrentCalculationCalendar(schedule, calendars);
                // A pause-after-pass schedule posts no next due, so it has no example date.
                // Otherwise the raw date is moved by the skip calendar currently in force.
                resume = schedule.PauseAfterPass == true ? null : ApplySkipCalendar(raw.Value, calculation, calendars, closedRows, ctx.Today);
                impact += schedule.CalendarAnchorDate is null ? " Ordinary intervals reset from the actual passing calibration." : " Fixed calendar: early calibration may keep the upcoming due date; it does not earn an extra cycle.";
                if (schedule.PauseAfterPass == true) impact += " A future passing full calibration pauses the schedule until Resume; no next due is posted until then.";
            }
        }
        else
        {
            // Pause and resume both need a schedule that passes validation as it stands.
            ScheduleDates.Validate(schedule);
            var (_, custody) = ReadCustodyContext(connection, input.GageUuid);
            // A failure hold comes from either failure status or from any pending verification
            // failure, and it blocks pausing and resuming alike.
            bool failureHold = Wc(custody.Status, "Out of Tolerance") || Wc(custody.Status, "Failed verification check") || PendingVerificationFailures(connection, input.GageUuid).Count > 0;
            if (Wc(custody.DueState, "Retired")) throw new InvalidStoreCommandException("This gage is retired. Review its retirement before changing its storage pause.");
            if (Wc(custody.DueState, "In progress")) throw new InvalidStoreCommandException("A calibration or spot check is in progress. Storage days cannot be added while work is open. If the pause prevents completion, change its rules and choose End pause without extending the due date.");
            if (Wc(custody.Checkout?.Kind, "checkout")) throw new InvalidStoreCommandException("This gage is checked out. Check it in before pausing or resuming its storage interval.");
            if (failureHold) throw new InvalidStoreCommandException("This gage has a failure hold. The pause stays in place. Review the failure first, or explicitly end the pause without extending the date to begin corrective work; its hold will remain.");
            if (input.Kind == "pause")
            {
                if (schedule.PausedOn is not null) throw new InvalidStoreCommandException("This schedule is already paused.");
                if (schedule.CalendarAnchorDate is not null) throw new InvalidStoreCommandException("A fixed-calendar schedule cannot be paused for storage.");
                if (due is null) throw new InvalidStoreCommandException("No due date is recorded. Set and review the schedule before pausing it.");
                // A gage due today may still be paused; only a strictly earlier due date is
                // refused.
                if (due < ctx.Today) throw new InvalidStoreCommandException($"This gage was due on {ctx.DueDate:yyyy-MM-dd}. An overdue gage cannot earn storage-pause credit.");
                if (Wc(custody.Status, "Out for Calibration")) throw new InvalidStoreCommandException("This gage is marked Out for Calibration. Review that status before putting it into storage.");
                // PausedDueDate stores the due date in force at pause time, and resume adds the
                // storage days to it.
                schedule = schedule with { PausedOn = ctx.Today, PauseKind = "storage", PauseReason = input.Reason.Trim(), PausedDueDate = ctx.DueDate };
                impact = $"Storage pause keeps the due date {ctx.DueDate:yyyy-MM-dd} for the resumption calculation and removes this gage from due lists. Resume it when it leaves storage.";
            }
            else
            {
                // Binds the pause date. A pause dated after the shop's today is refused, which
                // keeps the day count below from going negative.
                if (schedule.PausedOn is not { } paused || ctx.Today < paused) throw new InvalidStoreCommandException("This schedule is not paused, or its pause date is later than the shop date. No date was changed.");
                // Only a storage pause needs its kept due date recovered. For other pause kinds
                // the anchor stays null.
                var restoredAnchor = schedule.PauseKind != "storage" ? null : StoragePauseDueDate(connection, schedule);
                // Clears the pause fields first, then applies the current calculation calendar.
                schedule = CurrentCalculationCalendar(schedule with { PausedOn = null, PauseKind = null, PauseReason = null, PausedDueDate = null }, calendars);
                try
                {
                    // After-pass resumes calculate fresh from today. A storage pause shifts the
                    // kept due date by the days spent paused: paused with the due date 100 days
                    // ahead and resumed 20 days later, raw lands 120 days after the pause date. An
                    // unrecoverable anchor throws instead.
                    raw = before.PauseKind == "after-pass"
                        ? ScheduleDates.RawNext(ctx.Today, schedule)
                        : (restoredAnchor ?? throw new InvalidStoreCommandException("The original paused due date could not be recovered. Change the schedule rules and choose End pause without extending the due date; do not guess storage credit."))
                            .AddDays(ctx.Today.DayNumber - paused.DayNumber);
                }
                catch (ArgumentOutOfRangeException ex) { throw new InvalidStoreCommandException("Resumption would exceed the supported calendar.", ex); }
                // Unlike the configure example, no today is passed when applying the skip calendar
                // here.
                due = ApplySkipCalendar(raw.Value, schedule, calendars, closedRows);
                if (before.PauseKind == "after-pass") schedule = schedule with { ResumedAfterPassOn = ctx.Today };
                // && binds before ||. A storage resume may land on today, but an after-pass resume
                // must land strictly after today.
                if (due < ctx.Today || before.PauseKind == "after-pass" && due <= ctx.Today)
                    throw new InvalidStoreCommandException($"Calendar '{(schedule.SkipCalendarRevisionId is null ? "No calendar" : calendars.GetValueOrDefault(schedule.SkipCalendarRevisionId)?.Name)}' moves the resumption date {raw:yyyy-MM-dd} to {due:yyyy-MM-dd}, before the allowed return date {ctx.Today:yyyy-MM-dd}. Review its closed days, or change the schedule rules and explicitly end the pause without extending the due date. Nothing was changed.");
                impact = "Resume posts the reviewed due date. It does not record a calibration or release a failure hold. Update any printed due-date label.";
            }
        }
        // A missing calendar revision gives a null calendar, and its closed dates then serialize
        // as an empty list.
        var calendarId = schedule.SkipCalendarRevisionId; var calendar = calendarId is null ? null : calendars.GetValueOrDefault(calendarId);
        // The subject covers the request, prior context, proposed schedule, computed dates, impact
        // text and calendar dates, so a change to any of them gives a different serialized
        // subject.
        var subject = JsonSerializer.Serialize(new { input, before = ctx, schedule, raw, due, example = resume, explanation = impact, calendar, dates = calendar is null ? [] : CalendarDates(calendar.RevisionId, closedRows) });
        return new ScheduleChangeReview(input, ctx, schedule, raw, due, resume, impact, AccessPasswords.Subject(subject));
    }

    /// <summary>
    /// The snapshot from pause time is used when present. Otherwise the code walks back through
    /// earlier revisions of the same storage pause (same PausedOn) to the first one. It then takes
    /// that revision's latest posted due date, or else the gage revision's latest posted date that
    /// has no schedule link, or else the interval determination's next due. It returns null if none
    /// exist.
    /// </summary>
    private static DateOnly? StoragePauseDueDate(SqliteConnection connection, ScheduleRevision schedule)
    {
        if (schedule.PausedDueDate is { } snapshot) return snapshot;
        var byRevision = ReadRows<ScheduleRevision>(connection).ToDictionary(s => s.RevisionId);
        var first = schedule; var seen = new HashSet<string>(StringComparer.Ordinal);
        while (first.SupersedesRevisionId is { } prior && byRevision.TryGetValue(prior, out var earlier) && earlier.PauseKind == "storage" && earlier.PausedOn == schedule.PausedOn)
        {
            // Guards the walk against a supersession cycle, which would otherwise loop forever.
            if (!seen.Add(first.RevisionId)) throw new InvalidStoreCommandException("The pause history is inconsistent. End the pause without extending its date and review the schedule.");
            first = earlier;
        }
        var posted = ReadRows<PostedDueDate>(connection);
        // Ties on PostedOn are broken by the ordinal-highest revision id, so the choice is
        // deterministic.
        return posted.Where(d => d.ScheduleRevisionId == first.RevisionId).OrderByDescending(d => d.PostedOn).ThenByDescending(d => d.RevisionId, StringComparer.Ordinal).FirstOrDefault()?.LocalDueDate
            ?? posted.Where(d => d.ScheduleRevisionId is null && d.GageRevisionId == first.GageRevisionId).OrderByDescending(d => d.PostedOn).ThenByDescending(d => d.RevisionId, StringComparer.Ordinal).FirstOrDefault()?.LocalDueDate
            ?? ReadRows<IntervalDeterminationRevision>(connection).SingleOrDefault(d => d.ScheduleRevisionId == first.RevisionId)?.NextDueDate;
    }
    /// <summary>
    /// Gathers the evidence snapshot and every issued certificate for the calibration entity across
    /// all of its revisions, newest first, each with its disposition. The failure statement is
    /// included only for a Fail outcome.
    /// </summary>
    public static CertificateReview ReadCertificateReview(string path, string revisionId, string? verifiedLicenseCompany = null)
    {
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        var evidence = ReadCalibrationEvidence(connection, tx, revisionId);
        // The verified name replaces the stored one before hashing, so the hash reflects what the
        // reviewer sees.
        if (verifiedLicenseCompany is not null) evidence = evidence with { Shop = evidence.Shop with { LicensedToDisplayName = verifiedLicenseCompany } };
        using var read = connection.CreateCommand(); read.Transaction = tx;
        // The final column is true when no later revision supersedes the certificate's calibration
        // revision, which marks certificates issued from the current revision.
        read.CommandText = """
SELECT c.revision_id, c.calibration_revision_id, c.certificate_number, c.filename,
       c.pdf_sha256, c.issued_by, c.issued_at_utc,
       NOT EXISTS (SELECT 1 FROM calibration_revision later WHERE later.supersedes_revision_id=c.calibration_revision_id)
FROM issued_calibration_certificate c JOIN calibration_revision r ON r.revision_id=c.calibration_revision_id
WHERE r.entity_id=$entity ORDER BY c.issued_at_utc DESC, c.revision_id;
""";
        read.Parameters.AddWithValue("$entity", evidence.Facts.EntityId);
        var history = new List<CertificateHistoryItem>(); using var reader = read.ExecuteReader();
        while (reader.Read()) history.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), DateTimeOffset.Parse(reader.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind), reader.GetBoolean(7)));
        // Each history item is replaced by its disposition-enriched copy, in the same order.
        for (int i = 0; i < history.Count; i++) history[i] = WithCertificateDisposition(connection, tx, history[i]);
        // The evidence hash covers the whole serialized snapshot, including any licensed-name
        // override.
        return new CertificateReview(revisionId, CertificateHash(JsonSerializer.Serialize(evidence)), evidence.Calibration.HumanGageId, evidence.Facts.PerformedOn,
            evidence.Calibration.Record.Performer?.DisplayName, evidence.Shop.DisplayName, evidence.Shop.CertificateStatement, CertificateIneligibility(evidence), history,
            evidence.Facts.Outcome, evidence.Facts.Outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase) ? evidence.Shop.FailureStatement : null);
    }

    /// <summary>
    /// Returns null when a certificate can be issued. Otherwise it returns the first reason that
    /// applies, checked in this order: not the current revision, not a completed full calibration
    /// with Pass or Fail, no licensed-to name.
    /// </summary>
    internal static string? CertificateIneligibility(CalibrationEvidenceSnapshot evidence)
    {
        if (!evidence.Calibration.IsCurrent) return "This is an earlier saved revision. Use its retained certificate or select the current revision.";
        bool canIssue = evidence.Facts.State == CalibrationState.Completed && evidence.Facts.WorkType.Equals("Calibration", StringComparison.OrdinalIgnoreCase)
            && (evidence.Facts.Outcome.Equals("Pass", StringComparison.OrdinalIgnoreCase) || evidence.Facts.Outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase));
        return !canIssue ? "Issuance requires a saved, completed full calibration with a Pass or Fail result. Other records can use Report / PDF."
            : string.IsNullOrWhiteSpace(evidence.Shop.LicensedToDisplayName) ? "A licensed-to identity is required to issue a certificate." : null;
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, and the string comparisons against this form are
    /// ordinal.
    /// </summary>
    internal static string CertificateHash(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Selects the stored properties in schema order and sets each one from the column at the same
    /// index. A null id becomes DBNull, and "= NULL" never matches in SQL, so a null argument
    /// matches nothing on its side of the OR.
    /// </summary>
    internal static IReadOnlyList<IssuedCalibrationCertificate> FindIssuedCertificates(SqliteConnection connection, SqliteTransaction tx, string? certificateId, string? calibrationId)
    {
        var props = StoreSchema.StoredProperties(typeof(IssuedCalibrationCertificate));
        using var read = connection.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT " + string.Join(",", props.Select(p => StoreSchema.ColumnName(p))) + " FROM issued_calibration_certificate WHERE revision_id=$id OR calibration_revision_id=$calibration;";
        read.Parameters.AddWithValue("$id", (object?)certificateId ?? DBNull.Value);
        read.Parameters.AddWithValue("$calibration", (object?)calibrationId ?? DBNull.Value);
        using var reader = read.ExecuteReader(); var rows = new List<IssuedCalibrationCertificate>();
        while (reader.Read())
        {
            var item = new IssuedCalibrationCertificate();
            for (int i = 0; i < props.Count; i++) props[i].SetValue(item, StoreValues.FromDatabase(props[i], reader.GetValue(i)));
            rows.Add(item);
        }
        return rows;
    }

    public static (IssuedCalibrationCertificate Certificate, byte[] Pdf) ReadIssuedCertificate(string path, string certificateId, bool requireDispositionReview = false, string? expectedDispositionVersion = null)
    {
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        // With the calibration id null, only revision_id can match. SingleOrDefault throws if more
        // than one row is found.
        var certificate = FindIssuedCertificates(connection, tx, certificateId, null).SingleOrDefault() ?? throw new InvalidStoreCommandException("The issued certificate does not exist in this database.");
        // When review is required, the caller's disposition version must equal the current one. A
        // null expected version fails this check whenever the current version is not null.
        if (requireDispositionReview && expectedDispositionVersion != CertificateState(connection, tx, certificate).DispositionVersion)
            throw new InvalidStoreCommandException("Certificate history changed or has not been reviewed. Refresh history before opening or exporting its original PDF.");
        using var read = connection.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash";
        read.Parameters.AddWithValue("$hash", certificate.PdfSha256);
        var bytes = read.ExecuteScalar() as byte[] ?? throw new InvalidStoreCommandException("The issued PDF content is missing.");
        // The recomputed uppercase hex must equal the stored hash exactly, so altered bytes are
        // refused before they are returned.
        if (Convert.ToHexString(SHA256.HashData(bytes)) != certificate.PdfSha256) throw new InvalidStoreCommandException("The issued PDF failed its stored integrity check.");
        return (certificate, bytes);
    }

    /// <summary>
    /// Refuses blank names, names longer than 240 characters, and names containing any control
    /// character.
    /// </summary>
    internal static void ValidateCompletionLocation(GageTermSelection location)
    {
        if (string.IsNullOrWhiteSpace(location.DisplayName) || location.DisplayName.Length > 240 || location.DisplayName.Any(char.IsControl))
            throw new InvalidStoreCommandException("Enter a storage location of up to 240 characters.");
    }
}
