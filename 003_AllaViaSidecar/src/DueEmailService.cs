/*
 * Sends one plain-text due email to a single recipient over SMTP using MailKit, and turns the
 * result into an outcome. SendAsync builds the message from a DueEmailPreview, connects, signs in
 * only when a username is set, and then sends. Two flags record whether sign-in or transmission
 * was in progress when something failed. The catch blocks use those flags to choose between
 * "accepted", "refused" and "unknown", and Refused produces the text for server refusals.
 */
using System.Security.Authentication;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace AllaVia.Sidecar;

/// <summary>One fully encoded, shopwide coordination email. Every claimed work
/// item is present; the recipient receives this single To-only message.</summary>
internal sealed record DueEmailPreview(string Shop, string Day, string Subject, string Body,
    int Count, string Hash);

/// <summary>
/// The Outcome values produced here are "accepted", "refused" and "unknown".
/// </summary>
internal sealed record DueEmailOutcome(string Outcome, string Detail);

internal sealed class DueEmailTransport : IDueEmailTransport
{
    /// <summary>
    /// When no factory is supplied, each send creates a new SmtpClient. Either way, the client is
    /// disposed at the end of the call.
    /// </summary>
    readonly Func<SmtpClient>? clientFactory;
    public DueEmailTransport(Func<SmtpClient>? clientFactory = null) => this.clientFactory = clientFactory;

    public async Task<DueEmailOutcome> SendAsync(DueEmailSettings settings, string recipient,
        string messageId, DueEmailPreview preview, CancellationToken token)
    {
        using var client = clientFactory?.Invoke() ?? new SmtpClient();
        // MailKit reads Timeout in milliseconds, so each operation may take up to 20 seconds.
        client.Timeout = 20_000;
        client.SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13;
        using var message = new MimeMessage();
        message.MessageId = messageId;
        message.Subject = preview.Subject;
        message.Date = DateTimeOffset.UtcNow;
        // Both address parses run before the try block, so a malformed address throws to the
        // caller instead of becoming an outcome.
        message.From.Add(MailboxAddress.Parse(settings.From));
        message.To.Add(MailboxAddress.Parse(recipient));
        // Never copy every due customer/gage into MIME headers; the body alone
        // carries the already digest-bound coordination data.
        message.Body = new TextPart("plain") { Text = preview.Body };
        var authenticationAttempted = false;
        var transmissionAttempted = false;
        try
        {
            // Any Security value other than "starttls" connects with TLS from the start.
            await client.ConnectAsync(settings.Host, settings.Port,
                settings.Security == "starttls" ? SecureSocketOptions.StartTls : SecureSocketOptions.SslOnConnect,
                token);
            if (settings.Username.Length > 0)
            {
                // The flag is true only while AuthenticateAsync runs and is cleared after success,
                // so later failures are not blamed on sign-in.
                authenticationAttempted = true;
                await client.AuthenticateAsync(settings.Username, settings.Password, token);
                authenticationAttempted = false;
            }
            // Set before sending, so any unclassified failure from this point on reports
            // "unknown", because the server may already hold the message.
            transmissionAttempted = true;
            // MailKit attempts to translate a server error after any DATA/message
            // line problem. After this call, closure by the server is ambiguous.
            await client.SendAsync(message, token);
            return new DueEmailOutcome("accepted",
                "Accepted by the shop's email server. Inbox delivery is not confirmed.");
        }
        catch (SmtpCommandException ex) when ((int)ex.StatusCode is >= 400 and <= 599)
        {
            // For example, a 550 with RecipientNotAccepted during sending yields "refused the
            // recipient (error 550)".
            return Refused((int)ex.StatusCode, ex.ErrorCode, authenticationAttempted, transmissionAttempted);
        }
        catch (MailKit.Security.AuthenticationException ex)
        {
            // The status comes from the inner command exception or from the first three characters
            // of the message. "535 5.7.8 ..." gives 535, while "Authentication failed" gives null.
            int? status = ex.InnerException is SmtpCommandException command
                ? (int)command.StatusCode
                : int.TryParse(ex.Message.AsSpan(0, Math.Min(3, ex.Message.Length)), out var parsed) &&
                  parsed is >= 400 and <= 599 ? parsed : null;
            return Refused(status, null, true, false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        {
            // Network, TLS, timeout and cancellation failures also land here. Before transmission
            // they read as connection or sign-in problems; after it, the outcome is unknown.
            return transmissionAttempted
                ? new DueEmailOutcome("unknown",
                    "Delivery could not be confirmed. Check with the recipient before retrying. AllaVia will not resend it automatically.")
                : new DueEmailOutcome("refused",
                    "Could not connect to the mail server or sign in securely. Check the network and email settings, then try again.");
        }
    }

    /// <summary>
    /// The checks run in order: 4xx codes are temporary, then sign-in or 535, then recipient, then
    /// sender, then a generic message or connection refusal. For example, 421 while signing in
    /// gives "temporarily refused sign-in (error 421)".
    /// </summary>
    static DueEmailOutcome Refused(int? status, SmtpErrorCode? reason, bool signingIn, bool transmitting)
    {
        // With no status, the messages carry no error number.
        var suffix = status is null ? "" : $" (error {status})";
        if (status is >= 400 and <= 499)
            return new DueEmailOutcome("refused",
                $"The mail server temporarily refused {(signingIn ? "sign-in" : "the request")}{suffix}. Try again later.");
        if (signingIn || status == 535)
            return new DueEmailOutcome("refused", $"The mail server rejected the sign-in{suffix}. Check the username and password or app password.");
        if (reason == SmtpErrorCode.RecipientNotAccepted)
            return new DueEmailOutcome("refused", $"The mail server refused the recipient{suffix}. Check the recipient address.");
        if (reason == SmtpErrorCode.SenderNotAccepted)
            return new DueEmailOutcome("refused", $"The mail server refused the sender{suffix}. Check the From address and permission to send from that account.");
        return new DueEmailOutcome("refused", transmitting
            ? $"The mail server refused the message{suffix}. Check the sending account and message settings."
            : $"The mail server refused the connection{suffix}. Check the server, port and secure-connection settings.");
    }
}
