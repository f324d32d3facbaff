using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace AllaVia.Store;

public static partial class StoreReader
{
    internal const string RetiredCalibrationMessage =
        "This gage is retired. It must be reactivated first.";
    public static AccessStateView ReadAccessState(
        string path,
        bool includeAccounts = false)
    {
        using SqliteConnection c = Open(path); AccessPolicyRevision? policy =
        ReadRows<AccessPolicyRevision>(c).Current().SingleOrDefault();
        // A database with no policy row is treated as "open". Any stored mode outside the three
        // known ones throws rather than falling back, so the caller is locked out instead of
        // getting a weaker mode.
        string mode = policy?.Mode ?? "open";
        if (mode is not ("open" or "approvals"
                or "accounts")) throw new
            InvalidStoreCommandException("The access policy is not supported; access is locked.");
        IReadOnlyList<AccessAccountAuthority> authorities = ReadRows<AccessAccountAuthority>(c);
        // Accounts are read only when asked for. Each account's authority row is matched by
        // account revision, and SingleOrDefault throws if two rows share one.
        return new AccessStateView(mode, policy?.RevisionId, policy is not null,
            includeAccounts ? ReadRows<AccessAccountRevision>(c).Current()
                .OrderBy(a => a.Username).Select(a => AccountView(a,
                authorities.SingleOrDefault(r => r.AccountRevisionId == a.RevisionId))).ToArray()
                : [],
            PasswordRules.Resolve(policy, ReadRows<AccessPasswordRules>(c)),
            BusinessRules.Resolve(policy, ReadRows<AccessBusinessRules>(c)));
    }
    /// <summary>
    /// With no authority row, both the owner and the user-administration flags come out false.
    /// </summary>
    internal static AccessAccountView AccountView(AccessAccountRevision a,
        AccessAccountAuthority? authority = null) => new(a.EntityId, a.RevisionId,
        a.Username, a.DisplayName, a.Role, a.Disabled, authority?.IsOwner == true,
        authority?.CanAdministerUsers == true);

    public static AdvancedScheduleView ReadAdvancedSchedule(
        string path,
        Guid uuid)
    {
        using SqliteConnection connection = Open(path); using SqliteTransaction tx =
            connection.BeginTransaction(deferred: true);
        return AdvancedScheduleContext(connection, uuid);
    }
    private static AdvancedScheduleView AdvancedScheduleContext(
        SqliteConnection connection,
        Guid uuid)
    {
        // Only the current gage revision counts. A schedule row saved against an older gage
        // revision is not found, which is the "save an interval" case.
        GageRecordVersion gage = ReadGageRecord(connection, uuid).Current;
        ScheduleRevision schedule = ReadRows<ScheduleRevision>(connection, true)
            .SingleOrDefault(s => s.GageRevisionId == gage.RevisionId)
            ?? throw new InvalidStoreCommandException(
                "Save an interval on this gage before using advanced scheduling.");
        // "Today" is the shop's local date, not the server's. Single requires exactly one shop
        // row.
        DateOnly today = ShopClock.Today(
            ReadRows<ShopRevision>(connection, true).Single().TimeZoneId);
        return new AdvancedScheduleView(gage.HumanGageId, gage.RevisionId,
            schedule with { ChangeRequestHash = null }, today, gage.NextDueDate);
    }

    public static ScheduleChangeReview PreviewScheduleChange(
        string path,
        ScheduleChangeInput input)
    {
        using SqliteConnection connection = Open(path); using SqliteTransaction tx =
            connection.BeginTransaction(deferred: true);
        return ReviewScheduleChange(connection, input);
    }
    internal static ScheduleChangeReview ReviewScheduleChange(
        SqliteConnection connection,
        ScheduleChangeInput input)
    {
        // The 5,000 limit counts UTF-16 characters. A reason made only of whitespace is rejected.
        if (input.RequestId == Guid.Empty ||
            input.Kind is not ("configure" or "pause" or "resume") ||
            string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5000)
            throw new InvalidStoreCommandException(
                "Choose a schedule action and give its reason (up to 5,000 characters).");
        AdvancedScheduleView view = AdvancedScheduleContext(connection, input.GageUuid);
        ScheduleRevision current = view.Schedule;
        if (view.GageRevisionId != input.GageRevisionId)
            throw new InvalidStoreCommandException(
                "The gage changed. Refresh its schedule before reviewing this change.");
        if (current.Meaning is not (ScheduleMeaning.Scheduled
                or ScheduleMeaning.NeverCalibrated))
            throw new InvalidStoreCommandException(
                "Set Scheduled or Never calibrated with an interval before choosing advanced rules.");

        // due starts as the posted date. Only a resume without a hold replaces it, so configure
        // and pause previews report the unchanged date.
        ScheduleRevision next = current; DateOnly? raw = null; DateOnly? due = view.DueDate;
        DateOnly? nextDate = null;
        Dictionary<string, SkipCalendarRevision> calendars =
            ReadRows<SkipCalendarRevision>(connection).ToDictionary(r => r.RevisionId);
        IReadOnlyList<SkipCalendarDate> dates = ReadRows<SkipCalendarDate>(connection);
        string summary = "Rule changes apply to future calculations. The currently " +
            "posted due date stays unchanged.";
        if (input.Kind == "configure")
        {
            if (current.PausedOn is not null)
                throw new InvalidStoreCommandException(
                    "Resume this gage before changing its schedule rules.");
            if (ScheduleDates.HasLegacyRules(current) && !input.ReplaceLegacyRules)
                throw new InvalidStoreCommandException(
                    "Explicitly confirm replacing the imported rules. " +
                    "Earlier versions remain in history.");
            // Configure replaces the whole rule set. The calendar fields come from the input, and
            // recurrence and pause-on-complete fields are always cleared.
            next = current with
            {
                CalendarAnchorDate = input.CalendarAnchorDate,
                CalendarOrdinal = input.CalendarOrdinal,
                CalendarWeekday = input.CalendarWeekday,
                PauseAfterPass = input.PauseAfterPass,
                Recurrence = null,
                PauseOnComplete = false,
                PauseIntervalValue = null,
                PauseIntervalUnit = null
            };
            ScheduleDates.Validate(next);
            raw = ScheduleDates.RawNext(view.Today, next);
            ScheduleRevision calculation =
                CurrentCalculationCalendar(next, calendars);
            // With pause-after-pass set, no next date is previewed, because the schedule stops at
            // the next passing calibration.
            nextDate = next.PauseAfterPass == true
                ? null
                : ApplySkipCalendar(raw.Value, calculation, calendars, dates);
            summary += next.CalendarAnchorDate is null
                ? " Ordinary intervals reset from the actual passing calibration."
                : " Fixed calendar: early calibration may keep the upcoming due " +
                  "date; it does not earn an extra cycle.";
            if (next.PauseAfterPass == true)
                summary += " A future passing full calibration pauses the schedule " +
                    "until Resume; no next due is posted until then.";
        }
        else
        {
            // Pause and resume keep the existing rules, so the current schedule is validated as it
            // stands.
            ScheduleDates.Validate(next);
            CustodyView custody = ReadCustodyContext(connection, input.GageUuid).Custody;
            if (input.Kind == "pause")
            {
                // Fixed-calendar schedules can never be storage-paused. An overdue or unknown due
                // date blocks the pause, as does any open failure, checkout or work in progress.
                if (current.PausedOn is not null ||
                    current.CalendarAnchorDate is not null || due is null ||
                    due.Value < view.Today ||
                    custody.DueState is "Retired" or "In progress" ||
                    custody.Checkout?.Kind == "checkout" ||
                    custody.Status is "Out of Tolerance" or
                        "Failed verification check" ||
                    PendingVerificationFailures(connection, input.GageUuid).Count > 0)
                    throw new InvalidStoreCommandException(
                        "Storage pause needs an unpaused ordinary schedule with a known, " +
                        "non-overdue date, no failure hold, no retirement, " +
                        "no production checkout and no work in progress.");
                next = current with
                {
                    PausedOn = view.Today,
                    PauseKind = "storage",
                    PauseReason = input.Reason.Trim()
                };
                summary = "Paused gages are outside due/overdue lists. The old due " +
                    "date stays visible. Resume before production use; pause is " +
                    "not a calibration or a release.";
            }
            else
            {
                // The resume date must not be before the pause date; otherwise the day shift below
                // would move the due date backwards.
                if (current.PausedOn is not { } pausedOn || view.Today < pausedOn)
                    throw new InvalidStoreCommandException(
                        "This schedule is not paused, or its pause date is later than the " +
                        "shop date. No date was changed.");
                // The resumed schedule is recalculated against the calendar currently in force,
                // not the one recorded when it paused.
                next = CurrentCalculationCalendar(current with
                {
                    PausedOn = null,
                    PauseKind = null,
                    PauseReason = null
                }, calendars);
                bool hasHold =
                    custody.Status is "Out of Tolerance" or "Failed verification check" ||
                    PendingVerificationFailures(connection, input.GageUuid).Count > 0;
                if (hasHold && current.PauseKind == "after-pass")
                    throw new InvalidStoreCommandException(
                        "This paused gage has a failure hold and no next due date. " +
                        "Complete its corrective work and separate release review " +
                        "before starting an interval with Resume.");
                if (hasHold)
                    summary = "Resume ends the storage pause only. The failure hold and " +
                        "existing due date remain unchanged; no interval is extended.";
                else
                {
                    try
                    {
                        // A storage pause shifts the posted due date by the days spent paused. For
                        // example, a gage paused 30 days ago moves its due date 30 days later. An
                        // after-pass pause has no due date to shift, so a fresh interval starts
                        // from today.
                        raw = current.PauseKind == "after-pass"
                            ? ScheduleDates.RawNext(view.Today, next)
                            : (view.DueDate ??
                                throw new InvalidStoreCommandException(
                                    "The paused due date is missing. Review the recorded schedule."))
                                .AddDays(view.Today.DayNumber - pausedOn.DayNumber);
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        throw new InvalidStoreCommandException(
                            "Resumption would exceed the supported calendar.", ex);
                    }
                    due = ApplySkipCalendar(raw.Value, next, calendars, dates);
                    // ResumedAfterPassOn is recorded only for after-pass pauses; storage resumes
                    // leave it as it was.
                    if (current.PauseKind == "after-pass")
                        next = next with { ResumedAfterPassOn = view.Today };
                    // The skip calendar can move the date, so the overdue check runs after it, not
                    // on the raw date.
                    if (due is not null && due.Value < view.Today)
                        throw new InvalidStoreCommandException(
                            "The calendar would resume this gage already overdue. Review the " +
                            "calendar first; no date was changed.");
                    summary = "Resume posts the reviewed date, not a new calibration or a " +
                        "return-to-service approval. Update any printed due-date label.";
                }
            }
        }
        string? nextCalendarId = next.SkipCalendarRevisionId;
        SkipCalendarRevision? nextCalendar = nextCalendarId is null
            ? null
            : calendars.GetValueOrDefault(nextCalendarId);
        // The subject is built from the JSON of every reviewed value, including the calendar and
        // its dates. Renaming or adding a member of this object changes the subject for the same
        // review.
        string subject = AccessPasswords.Subject(JsonSerializer.Serialize(
            new { input, view, schedule = next, raw, due, nextDate, summary,
                calendar = nextCalendar,
                calendarDates = nextCalendar is null
                    ? Array.Empty<ShopClosureInput>()
                    : CalendarDates(nextCalendar.RevisionId, dates) }));
        return new ScheduleChangeReview(input, view, next, raw, due, nextDate, summary, subject);
    }

    public static CertificateReview ReadCertificateReview(
        string path,
        string revisionId,
        string? verifiedLicenseCompany = null)
    {
        using SqliteConnection connection = Open(path);
        using SqliteTransaction tx = connection.BeginTransaction(deferred: true);
        CalibrationEvidenceSnapshot evidence = ReadCalibrationEvidence(connection, tx, revisionId);
        // The verified name replaces the stored one before hashing, so the evidence hash reflects
        // the identity actually used.
        if (verifiedLicenseCompany is not null)
            evidence = evidence with
            {
                Shop = evidence.Shop with { LicensedToDisplayName = verifiedLicenseCompany }
            };
        using SqliteCommand c = connection.CreateCommand();
        c.Transaction = tx;
        // The last column is true when no later calibration revision supersedes the certificate's
        // revision. Newest issues come first, and revision_id keeps ties in a stable order.
        c.CommandText = """
            SELECT c.revision_id, c.calibration_revision_id, c.certificate_number, c.filename,
                   c.pdf_sha256, c.issued_by, c.issued_at_utc,
                   NOT EXISTS (SELECT 1 FROM calibration_revision later WHERE later.supersedes_revision_id=c.calibration_revision_id)
            FROM issued_calibration_certificate c JOIN calibration_revision r ON r.revision_id=c.calibration_revision_id
            WHERE r.entity_id=$entity ORDER BY c.issued_at_utc DESC, c.revision_id;
            """;
        c.Parameters.AddWithValue("$entity", evidence.Facts.EntityId);
        List<CertificateHistoryItem> history = new();
        using var r = c.ExecuteReader();
        // RoundtripKind keeps the stored offset instead of converting to local time.
        while (r.Read()) history.Add(new CertificateHistoryItem(r.GetString(0), r.GetString(1),
            r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
            DateTimeOffset.Parse(r.GetString(6), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind),
            r.GetBoolean(7)));
        // The reader is closed before the per-row disposition queries run on the same connection
        // and transaction.
        r.Close();
        for (int i = 0; i < history.Count; i++)
            history[i] = WithCertificateDisposition(connection, tx, history[i]);
        // Any change to a serialized evidence field, including the overridden licensed-to name,
        // gives a different hash. The failure statement is returned only for a Fail outcome,
        // compared case-insensitively.
        return new CertificateReview(revisionId,
            CertificateHash(JsonSerializer.Serialize(evidence)), evidence.Calibration.HumanGageId,
            evidence.Facts.PerformedOn, evidence.Calibration.Record.Performer?.DisplayName,
            evidence.Shop.DisplayName, evidence.Shop.CertificateStatement,
            CertificateIneligibility(evidence), history, evidence.Facts.Outcome,
            evidence.Facts.Outcome.Equals("Fail",
                StringComparison.OrdinalIgnoreCase) ? evidence.Shop.FailureStatement : null);
    }
    /// <summary>
    /// Checks run in order and the first failing reason is returned. Null means the calibration may
    /// get a certificate.
    /// </summary>
    internal static string? CertificateIneligibility(CalibrationEvidenceSnapshot evidence)
    {
        if (!evidence.Calibration.IsCurrent)
            return "This is an earlier saved revision. Use its retained " +
                "certificate or select the current revision.";
        if (evidence.Facts.State != CalibrationState.Completed ||
            !evidence.Facts.WorkType.Equals("Calibration",
                StringComparison.OrdinalIgnoreCase) ||
            !(evidence.Facts.Outcome.Equals("Pass", StringComparison.OrdinalIgnoreCase) ||
                evidence.Facts.Outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase)))
            return "Issuance requires a saved, completed full calibration with a Pass " +
                "or Fail result. Other records can use Report / PDF.";
        return string.IsNullOrWhiteSpace(evidence.Shop.LicensedToDisplayName)
            ? "A licensed-to identity is required to issue a certificate."
            : null;
    }
    /// <summary>
    /// The result is 64 uppercase hex characters of SHA-256 over the UTF-8 bytes.
    /// </summary>
    internal static string CertificateHash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    internal static IReadOnlyList<IssuedCalibrationCertificate> FindIssuedCertificates(
        SqliteConnection connection,
        SqliteTransaction tx,
        string? certificateId,
        string? calibrationId)
    {
        IReadOnlyList<PropertyInfo> properties =
            StoreSchema.StoredProperties(typeof(IssuedCalibrationCertificate));
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = tx;
        // Column order follows the property list, so reader index i always feeds properties[i].
        command.CommandText =
            "SELECT " + string.Join(",", properties.Select(StoreSchema.ColumnName)) +
            " FROM issued_calibration_certificate " +
            "WHERE revision_id=$id OR calibration_revision_id=$calibration;";
        // A null id binds SQL NULL. "= NULL" never matches, so only the other condition can select
        // rows, and two nulls return nothing.
        command.Parameters.AddWithValue("$id", certificateId ?? (object)DBNull.Value);
        command.Parameters.AddWithValue(
            "$calibration", calibrationId ?? (object)DBNull.Value);
        using SqliteDataReader reader = command.ExecuteReader();
        List<IssuedCalibrationCertificate> rows = new();
        while (reader.Read())
        {
            IssuedCalibrationCertificate record = new();
            for (int i = 0; i < properties.Count; i++)
                properties[i].SetValue(
                    record, StoreValues.FromDatabase(properties[i], reader.GetValue(i)));
            rows.Add(record);
        }
        return rows;
    }
    public static (IssuedCalibrationCertificate Certificate, byte[] Pdf)
        ReadIssuedCertificate(
            string path,
            string certificateId,
            bool requireDispositionReview = false,
            string? expectedDispositionVersion = null)
    {
        using SqliteConnection connection = Open(path);
        using SqliteTransaction tx = connection.BeginTransaction(deferred: true);
        IssuedCalibrationCertificate certificate =
            FindIssuedCertificates(connection, tx, certificateId, null).SingleOrDefault()
            ?? throw new InvalidStoreCommandException(
                "The issued certificate does not exist in this database.");
        if (requireDispositionReview)
        {
            CertificateHistoryItem state = CertificateState(connection, tx, certificate);
            // The caller must pass exactly the disposition version it last reviewed; any
            // difference refuses the PDF.
            if (expectedDispositionVersion != state.DispositionVersion)
                throw new InvalidStoreCommandException(
                    "Certificate history changed or has not been reviewed. " +
                    "Refresh history before opening or exporting its original PDF.");
        }
        using SqliteCommand pdfCommand = connection.CreateCommand();
        pdfCommand.Transaction = tx;
        pdfCommand.CommandText =
            "SELECT bytes FROM attachment_content WHERE content_sha256=$hash";
        pdfCommand.Parameters.AddWithValue("$hash", certificate.PdfSha256);
        byte[] pdf = pdfCommand.ExecuteScalar() as byte[]
            ?? throw new InvalidStoreCommandException("The issued PDF content is missing.");
        // The bytes are rehashed after lookup, so content altered under its stored hash is
        // rejected. ToHexString is uppercase, so the stored hash must also be uppercase to match.
        if (Convert.ToHexString(SHA256.HashData(pdf)) != certificate.PdfSha256)
            throw new InvalidStoreCommandException(
                "The issued PDF failed its stored integrity check.");
        return (certificate, pdf);
    }
}
