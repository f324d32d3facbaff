using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.Versioning;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using AllaVia.Store;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.ForeignDb;
using AllaVia.Due;

namespace AllaVia.Sidecar;

internal static class DueReminderRunner
{
    /// <summary>
    /// Returns why reminders must stop, or null if they may run. RunAsync checks again before each
    /// recipient, so a change during a run stops the remaining sends.
    /// </summary>
    internal static string? Suspension(DueEmailConfiguration config)
    {
        if (!config.Enabled) return "Due reminders are disabled.";
        if (StoreReader.ReadCurrent<ShopRevision>(config.Source).Single().EntityId != config.ShopEntityId)
            return "The shop database identity changed. Review and enable reminders again.";
        ReminderSenderRevision? designation = StoreReader.ReadCurrent<ReminderSenderRevision>(config.Source).SingleOrDefault();
        ActorSnapshot actor = Program.CurrentActor();
        if (designation is null || !designation.Enabled || designation.SenderId != config.SenderId
            || designation.RevisionId != config.DesignationRevision
            || designation.MachineName != actor.MachineName || designation.WindowsUserId != actor.WindowsSid)
            return "This Windows account/computer is no longer the designated sender. Review settings before enabling again.";
        AccessStateView access = StoreReader.ReadAccessState(config.Source, true);
        AccessAccountView? authorizer = designation.AuthorizedAccountEntityId is null ? null
            : access.Accounts.SingleOrDefault(a => a.EntityId == designation.AuthorizedAccountEntityId && !a.Disabled);
        // && binds tighter than ||. The middle test fails when the designated authorizer is
        // missing or disabled.
        if (access.Mode != designation.AccessMode || designation.AuthorizedAccountEntityId is not null && authorizer is null
            || !ReminderAdministration.Allowed(access, authorizer))
            return "The authorizing account or company access rules changed. An authorized administrator must enable reminders again.";
        return null;
    }

    internal static async Task RunAsync(string directory, IDueEmailTransport? transport = null, DateTimeOffset? now = null,
        string? expectedPreview = null)
    {
        // The lock is held until the run returns, so two runs cannot interleave history writes.
        using var lease = DueReminderState.Lock(directory);
        DueEmailHistory history = DueReminderState.History(directory);
        var attempts = history.Attempts.ToList();
        try
        {
            DueEmailConfiguration config = DueReminderState.Load(directory) ?? throw new InvalidDataException("No email connection is enabled on this Windows account.");
            if (Suspension(config) is { } suspended) { Save(directory, ref attempts, "Suspended: " + suspended); return; }
            DueEmailSettings settings = DueReminderContent.Validate(config.Settings);
            DueEmailPreview preview = DueReminderContent.Preview(config.Source, settings, now ?? DateTimeOffset.UtcNow);
            if (expectedPreview is not null && expectedPreview != preview.Hash)
            {
                Save(directory, ref attempts, "Saved due records changed after the preview. Review the current message before sending.");
                return;
            }
            for (int i = 0; i < attempts.Count; i++)
                if (attempts[i].Outcome == "sending")
                    attempts[i] = attempts[i] with { Outcome = "unknown", Detail = "Previous transmission ended without a saved outcome. Check delivery before resolving." };
            Save(directory, ref attempts);
            if (preview.Count == 0) return;
            transport ??= new DueEmailTransport(null);
            foreach (string recipient in settings.Recipients)
            {
                // Only the latest attempt for this day and recipient counts. Outcomes other than
                // accepted and unknown are retried.
                string? current = attempts.LastOrDefault(a => a.Day == preview.Day && StringComparer.OrdinalIgnoreCase.Equals(a.Recipient, recipient))?.Outcome;
                if (current is "accepted" or "unknown") continue;
                if (Suspension(config) is { } stopped)
                {
                    Save(directory, ref attempts, "Suspended: " + stopped);
                    return;
                }
                // This value depends only on shop, day and upper-cased recipient. It stays the
                // same on every retry, unlike the GUID made per attempt.
                string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(config.ShopEntityId + "|" + preview.Day + "|" + recipient.ToUpperInvariant()))).ToLowerInvariant();
                Guid messageId = Guid.NewGuid();
                var attempt = new DueEmailAttempt(messageId.ToString("N"), preview.Day, recipient, key + "@allavia.local",
                    "sending", "Transmission started; acceptance not yet recorded.", now ?? DateTimeOffset.UtcNow);
                // "sending" is saved before transmission, so a crash leaves a record that the next
                // run marks unknown.
                attempts.Add(attempt); Save(directory, ref attempts);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                DueEmailOutcome outcome = await transport.SendAsync(settings, recipient, attempt.MessageId, preview, timeout.Token);
                // [^1] is this attempt, because nothing else is appended during the send.
                attempts[^1] = attempt with { Outcome = outcome.Outcome, Detail = outcome.Detail };
                Save(directory, ref attempts);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException)
        {
            // Only SidecarRequestException text is shown as is. Other failures get a generic
            // message.
            Save(directory, ref attempts, e is SidecarRequestException sre ? sre.Message
                : "Due reminders stopped before their next safe step. Check saved connection, delivery history and database availability. No blind retry of an uncertain message.");
        }
    }

    private static void Save(string directory, ref List<DueEmailAttempt> attempts, string? problem = null) =>
        DueReminderState.SaveHistory(directory, new DueEmailHistory(problem, attempts));
}
