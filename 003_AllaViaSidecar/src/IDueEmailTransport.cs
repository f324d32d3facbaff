/*
 * Contract for sending one due-date e-mail to a recipient and reporting its outcome.
 */
namespace AllaVia.Sidecar;

internal interface IDueEmailTransport
{
    Task<DueEmailOutcome> SendAsync(DueEmailSettings settings, string recipient, string messageId, DueEmailPreview preview, CancellationToken token);
}
