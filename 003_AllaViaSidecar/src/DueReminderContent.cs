/*
 * Validates reminder mail settings and builds the daily reminder text from the saved due records.
 * Validate rejects unusable connection, recipient and horizon values and returns a normalized
 * copy. Preview reads the current shop revision, classifies gages over the reminder's own horizon
 * and renders the subject, the body and a hash of them. Every check throws the same request
 * exception type, so callers get one user-facing message per failure.
 */
namespace AllaVia.Sidecar;

using System.Text;
using System.Security.Cryptography;
using AllaVia.Due;
using AllaVia.Store;
using MimeKit;

internal static class DueReminderContent
{
    internal static DueEmailSettings Validate(DueEmailSettings input)
    {
        if (input.Host is null || Uri.CheckHostName(input.Host) == UriHostNameType.Unknown || input.Host.Length > 253||
            input.Port is < 1 or > 65535 ||
            input.Security is not ("starttls" or "tls")) throw new SidecarRequestException(
            "Reminders.Connection",
            "Enter the mail server name and a port from 1 to 65535. Use STARTTLS or TLS. AllaVia will not send mail unencrypted.");
        if (input.Username is null || input.Password is null ||
            input.Username.Length > 320 || input.Password.Length > 4096||
            input.Username.Any(char.IsControl))
            throw new SidecarRequestException("Reminders.Connection", "The mail username or password is not valid.");
        // A username with an empty password is refused. Leaving both blank is allowed and means a
        // server without sign-in.
        if (input.Username.Length > 0 && input.Password.Length == 0) throw new SidecarRequestException(
            "Reminders.Connection",
            "Enter the mailbox password or app password. Leave the username blank only if your mail server does not require a sign-in.");
        if (input.Recipients is null || input.Recipients.Length is < 1 or > 25)
            throw new SidecarRequestException("Reminders.Recipients",
                "Choose 1–25 recipients or a shop-managed distribution-list address.");
        BackupTiming.Parse(input.DailyTime);
        if (input.HorizonDays is < 0 or > 3660)
            throw new SidecarRequestException("Reminders.Horizon",
                "Choose 0–3,660 days ahead.");
        return input with { Host = input.Host.Trim(), From = Address(input.From), Recipients = input.Recipients.Select(Address).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() };
    }

    internal static DueEmailPreview Preview(string source, DueEmailSettings settings, DateTimeOffset now)
    {
        var snapshot = StoreReader.ReadDueSnapshot(source);
        // The current shop revision is the one that no other revision supersedes. Single throws
        // unless there is exactly one such revision.
        var superseded = snapshot.Shops.Select(s => s.SupersedesRevisionId).ToHashSet();
        var shop = snapshot.Shops.Single(s => !superseded.Contains(s.RevisionId));
        var day = ShopCalendar.LocalDate(now, shop.TimeZoneId);
        // The reminder's horizon replaces the stored due-list horizon on that revision only, so
        // DueEngine sizes the due-soon window from these settings.
        snapshot = snapshot with
        {
            Shops = snapshot.Shops.Select(s => s.RevisionId == shop.RevisionId ? s with { DueListHorizonDays = settings.HorizonDays } : s).ToArray()
        };
        var rows = DueEngine.Classify(snapshot, day, false)
            .Where(r => r.Bucket is DueBucket.DueToday or DueBucket.DueSoon || settings.IncludeOverdue && r.Bucket is DueBucket.Overdue or DueBucket.OverdueBeyondGrace)
            .OrderBy(r => r.DueDate).ThenBy(r => r.HumanGageId, StringComparer.Ordinal).ToArray();
        if (rows.Length > 10000)
            throw new SidecarRequestException("Reminders.Size", "More than 10,000 gages match. Reduce Days ahead before sending.");
        var date = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var period = settings.HorizonDays == 0 ? "Due today" : $"Due today or within {settings.HorizonDays} {(settings.HorizonDays == 1 ? "day" : "days")}";
        var body = new StringBuilder()
            .AppendLine($"AllaVia due reminders — {shop.DisplayName}")
            .AppendLine($"Saved records as of {date} ({shop.TimeZoneId}).")
            .AppendLine($"{period}; overdue gages {(settings.IncludeOverdue ? "included" : "excluded")}.")
            .AppendLine("Retired gages, paused schedules, calibrations in progress and gages excluded from due lists are left out.")
            .AppendLine();
        static string next(DueClassificationRow r, DateOnly day)
        {
            // Days until due. A gage due 2 days ago gives n = -2, and the overdue text receives 2.
            // A row without a due date gives 0.
            var n = r.DueDate?.DayNumber - day.DayNumber ?? 0;
            if (n < 0) return DueTimingText.OverdueOrGrace(-n, r.GracePeriodDays);
            if (n == 0) return "Due today";
            if (n == 1) return "Due tomorrow";
            return $"Due in {n} days";
        }
        foreach (var r in rows) body.AppendLine($"{r.HumanGageId} | {r.Description} | Due {r.DueDate:yyyy-MM-dd} | {next(r, day)}");
        if (rows.Length == 0) body.AppendLine("No gages are due in this period.");
        body.AppendLine().AppendLine("Open AllaVia for current due dates and calibration details.");
        var message = body.ToString();
        // The size cap counts UTF-8 bytes (2 MiB), not characters.
        if (Encoding.UTF8.GetByteCount(message) > 2097152)
            throw new SidecarRequestException("Reminders.Size", "The reminder is too large. Narrow its scope.");
        var counts = new List<string>();
        // Counts appear in a fixed order and empty buckets are dropped. For example, 2 overdue, 0
        // due today and 3 due soon gives "2 overdue, 3 due soon".
        foreach (var (bucket, word) in new[] { (DueBucket.Overdue, "overdue"), (DueBucket.DueToday, "due today"), (DueBucket.DueSoon, "due soon") })
        {
            var n = rows.Count(row => row.Bucket == bucket || bucket == DueBucket.Overdue && row.Bucket == DueBucket.OverdueBeyondGrace);
            if (n > 0) counts.Add($"{n} {word}");
        }
        var subject = "AllaVia – " + shop.DisplayName + ": " + (counts.Count == 0 ? "no gages due" : string.Join(", ", counts));
        // The hash covers the subject, the body and the recipients, so RunAsync can tell when what
        // would be sent differs from what was previewed.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(subject + message + string.Join(";", settings.Recipients))));
        return new(shop.DisplayName, date, subject, message, rows.Length, hash);
    }

    internal static string Address(string value)
    {
        if (value is null || value.Length > 320 || value.Any(char.IsControl) || !MailboxAddress.TryParse(value, out var parsed) ||
            parsed.Address != value.Trim() || !parsed.Address.Contains('@'))
            throw new SidecarRequestException("Reminders.Address", "Use plain email addresses, without display names, lists or newlines.");
        return parsed.Address;
    }
}
