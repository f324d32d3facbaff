using System.Globalization;
using System.Text;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.Store;
using MimeKit;
using UglyToad.PdfPig;

namespace AllaVia.Sidecar;

internal static class DueReminderContent
{
    /// <summary>
    /// Throws SidecarRequestException at the first broken rule. Only STARTTLS or TLS passes, so no
    /// plaintext connection gets through.
    /// </summary>
    internal static DueEmailSettings Validate(DueEmailSettings input)
    {
        if (input.Host is null || System.Uri.CheckHostName(input.Host) == UriHostNameType.Unknown
            || input.Host.Length > 253 || input.Port is < 1 or > 65535
            || input.Security is not ("starttls" or "tls"))
        {
            throw new SidecarRequestException("Reminders.Connection", "Enter a mail server host, port 1–65535, and required STARTTLS or TLS. Plaintext delivery is not supported.");
        }
        // Both must be non-null. An empty username is allowed for a relay, but a non-empty
        // username needs a non-empty password.
        if (input.Username is null || input.Password is null
            || input.Username.Length > 320 || input.Password.Length > 4096
            || input.Username.Any(char.IsControl))
            throw new SidecarRequestException("Reminders.Connection", "The mail username or credential is invalid.");
        if (input.Username.Length > 0 && input.Password.Length == 0)
            throw new SidecarRequestException("Reminders.Connection", "Enter the mail service's approved password/app password, or leave username blank for an administrator-configured relay.");
        if (input.Recipients is null || input.Recipients.Length is < 1 or > 25)
            throw new SidecarRequestException("Reminders.Recipients", "Choose 1–25 recipients or a shop-managed distribution-list address.");
        // The parsed value is discarded; the call only makes an invalid daily time fail here.
        _ = BackupTiming.Parse(input.DailyTime);
        if (input.HorizonDays is < 0 or > 3660)
            throw new SidecarRequestException("Reminders.Horizon", "Choose 0–3,660 days ahead.");
        return input with
        {
            Host = input.Host.Trim(),
            From = NormalizeAddress(input.From),
            Recipients = input.Recipients.Select(NormalizeAddress).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    internal static DueEmailPreview Preview(string source, DueEmailSettings settings, DateTimeOffset now)
    {
        RegisterSnapshot register = StoreReader.ReadDueSnapshot(source);
        // The current shop revision is the one no other revision supersedes. Single throws if
        // there are none or several.
        var superseded = register.Shops.Select(s => s.SupersedesRevisionId).ToHashSet();
        var shop = register.Shops.Single(s => !superseded.Contains(s.RevisionId));
        // "Today" is the date in the shop's time zone, not the computer's.
        DateOnly today = AllaVia.Due.ShopCalendar.LocalDate(now, shop.TimeZoneId);
        // Only the current revision gets the reminder horizon, so Classify uses it instead of the
        // saved due-list horizon.
        register = register with { Shops = register.Shops.Select(s => s.RevisionId == shop.RevisionId ? s with { DueListHorizonDays = settings.HorizonDays } : s).ToArray() };
        DueClassificationRow[] matches = AllaVia.Due.DueEngine.Classify(register, today, false)
            .Where(r => r.Bucket is DueBucket.DueToday or DueBucket.Upcoming || (settings.IncludeOverdue && r.Bucket == DueBucket.Overdue))
            .OrderBy(r => r.DueDate).ThenBy(r => r.HumanGageId, StringComparer.Ordinal).ToArray();
        if (matches.Length > 10000)
            throw new SidecarRequestException("Reminders.Size", "More than 10,000 gages match. Narrow the reminder horizon before sending.");
        string day = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var body = new StringBuilder()
            .AppendLine($"AllaVia due reminders — {shop.DisplayName}")
            .AppendLine($"Saved records as of {day} ({shop.TimeZoneId}).")
            .AppendLine($"Due today or within {settings.HorizonDays} days; overdue {(settings.IncludeOverdue ? "included" : "excluded")}.")
            .AppendLine("Retired, in-progress, paused and nonparticipating gages are excluded. No readings, files, account details or credentials are included.")
            .AppendLine();
        foreach (DueClassificationRow row in matches)
            body.AppendLine($"{row.HumanGageId} | {row.Description} | Due {row.DueDate:yyyy-MM-dd} | {row.Bucket}");
        if (matches.Length == 0) body.AppendLine("No gages match. No automatic email will be sent.");
        body.AppendLine().AppendLine("Open AllaVia for current records. This email is a dated reminder, not authorization to use a gage.");
        string text = body.ToString();
        if (Encoding.UTF8.GetByteCount(text) > 2 * 1024 * 1024) throw new SidecarRequestException("Reminders.Size", "The reminder is too large. Narrow its scope.");
        string subject = $"AllaVia: {matches.Length} gages due — {day}";
        // The hash covers the subject, the body and the recipient list. A change to any of them
        // makes an earlier preview hash stop matching in RunAsync.
        string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(subject + text + string.Join(";", settings.Recipients))));
        return new(shop.DisplayName, day, subject, text, matches.Length, hash);
    }

    internal static string NormalizeAddress(string value)
    {
        if (value is null || value.Length > 320 || value.Any(char.IsControl)
            || !MailboxAddress.TryParse(value, out var address) || address.Address != value.Trim()
            || !address.Address.Contains('@'))
            throw new SidecarRequestException("Reminders.Address", "Use plain email addresses, without display names, lists or newlines.");
        return address.Address;
    }
}
