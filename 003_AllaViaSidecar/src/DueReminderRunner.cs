/*
 * Sends the daily reminder to each recipient and keeps a persisted history that makes every send
 * attempt traceable. RunAsync holds a directory lock for the whole run, checks through Suspension
 * that this account and computer are still the authorized sender, and rebuilds the preview. Each
 * attempt is written as "sending" before transmission and updated with its result afterwards. Any
 * attempt left "sending" by an earlier run becomes "unknown", and recipients marked accepted or
 * unknown are skipped for that day, so an uncertain message is never sent twice.
 */
namespace AllaVia.Sidecar;

using System.Security.Cryptography;
using System.Text;
using AllaVia.Store;

internal static class DueReminderRunner
{
    /// <summary>
    /// Returns a reason to stop, or null when sending may proceed. Each check compares the enabled
    /// configuration against the live database and the current Windows user and machine.
    /// </summary>
    internal static string? Suspension(DueEmailConfiguration config)
    {
        if (!config.Enabled) return "Due reminders are disabled.";
        var shop = StoreReader.ReadCurrent<ShopRevision>(config.Source).Single();
        if (shop.EntityId != config.ShopEntityId) return "The shop database identity changed. Review and enable reminders again.";
        var designation = StoreReader.ReadCurrent<ReminderSenderRevision>(config.Source).SingleOrDefault();
        var actor = Program.CurrentActor();
        if (designation is null || !designation.Enabled || designation.SenderId != config.SenderId || designation.RevisionId != config.DesignationRevision || designation.MachineName != actor.MachineName || designation.WindowsUserId != actor.WindowsSid)
            return "This Windows account/computer is no longer the designated sender. Review settings before enabling again.";
        var access = StoreReader.ReadAccessState(config.Source, true);
        var account = designation.AuthorizedAccountEntityId is null ? null : access.Accounts.SingleOrDefault(a => a.EntityId == designation.AuthorizedAccountEntityId && !a.Disabled);
        if (access.Mode != designation.AccessMode || designation.AuthorizedAccountEntityId is not null && account is null || !ReminderAdministration.Allowed(access, account))
            return "The authorizing account or company access rules changed. An authorized administrator must enable reminders again.";
        return null;
    }

    internal static async Task RunAsync(string directory, IDueEmailTransport? transport = null, DateTimeOffset? now = null, string? expectedPreview = null)
    {
        using var lease = DueReminderState.Lock(directory);
        var history = DueReminderState.History(directory);
        var attempts = history.Attempts.ToList();
        // Every save writes the whole attempts list, plus an optional problem note.
        void save(string? problem = null) => DueReminderState.SaveHistory(directory, new(problem, attempts));
        try
        {
            var config = DueReminderState.Load(directory) ??
                throw new InvalidDataException("No email connection is enabled on this Windows account.");
            var suspended = Suspension(config);
            if (suspended is not null) { save("Suspended: " + suspended); return; }
            var settings = DueReminderContent.Validate(config.Settings);
            var preview = DueReminderContent.Preview(config.Source, settings, now ?? DateTimeOffset.UtcNow);
            // A caller-supplied hash that no longer matches means the records changed after the
            // preview, so nothing is sent.
            if (expectedPreview is not null && expectedPreview != preview.Hash)
            {
                save("Saved due records changed after the preview. Review the current message before sending.");
                return;
            }
            // A "sending" entry here means an earlier run stopped between starting a transmission
            // and recording its result, so delivery is uncertain.
            for (var i = 0; i < attempts.Count; i++)
                if (attempts[i].Outcome == "sending")
                    attempts[i] = attempts[i] with
                    {
                        Outcome = "unknown",
                        Detail = "Previous transmission ended without a saved outcome. Check delivery before resolving."
                    };
            save();
            // With no matching gages no message goes out, but the history, including any resolved
            // stale entries, has already been saved.
            if (preview.Count == 0) return;
            transport ??= new DueEmailTransport(null);
            foreach (var recipient in settings.Recipients)
            {
                var prior = attempts.LastOrDefault(a => a.Day == preview.Day && StringComparer.OrdinalIgnoreCase.Equals(a.Recipient, recipient))?.Outcome;
                if (prior is "accepted" or "unknown") continue;
                // Rechecked before every recipient, so a revoked designation or an access change
                // stops the remaining sends.
                suspended = Suspension(config);
                if (suspended is not null) { save("Suspended: " + suspended); return; }
                // The message id depends only on the shop, the day and the upper-cased recipient,
                // so any resend for the same day reuses the same id.
                var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    config.ShopEntityId + "|" + preview.Day + "|" + recipient.ToUpperInvariant()))).ToLowerInvariant();
                var attempt = new DueEmailAttempt(
                    Guid.NewGuid().ToString("N"),
                    preview.Day,
                    recipient,
                    digest + "@allavia.local",
                    "sending",
                    "Transmission started; acceptance not yet recorded.",
                    now ?? DateTimeOffset.UtcNow);
                attempts.Add(attempt);
                // Saved before transmission, so a crash during SendAsync leaves a "sending" record
                // rather than nothing.
                save();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                var result = await transport.SendAsync(settings, recipient, attempt.MessageId, preview, timeout.Token);
                // The attempt just added is always last, because this loop only appends to the
                // list.
                attempts[^1] = attempt with { Outcome = result.Outcome, Detail = result.Detail };
                save();
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Request-exception messages are stored as written. Any other exception gets a generic
            // note.
            save(exception is SidecarRequestException safe
                ? safe.Message
                : "Due reminders stopped before their next safe step. Check saved connection, delivery history and database availability. No blind retry of an uncertain message.");
        }
    }
}
