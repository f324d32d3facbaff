/*
 * The life of one phone transfer: create the relay session, publish the pairing address for the
 * QR code, then serve the phone over the WebSocket, falling back to HTTP polling when the socket
 * cannot be used. The transfer ends at the relay's expiry, the local 30-minute deadline, Dispose
 * or an error, each reported through the status.
 */
using System.Net.WebSockets;

namespace AllaVia.Sidecar;

internal sealed partial class PhoneTransfer
{
    private async Task RunAsync()
    {
        try
        {
            var created = await CreateSessionAsync(_creationBody, _stop.Token).ConfigureAwait(false);
            // CreateSessionAsync has already reported why no session was made.
            if (created is null) return;
            var (session, expires) = created.Value;
            lock (_gate)
            {
                _cipher = new PhoneCipher(_master, session);
                // The phone learns the session, its own capability and the key from the address's
                // fragment, which browsers do not send to the relay.
                var key = Convert.ToBase64String(_master).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                if (!_stopped)
                    _status = _status with
                    {
                        State = "waiting", ExpiresUtc = expires,
                        Message = "Scan the code with your phone. Keep both screens open.",
                        QrUrl = new Uri(_client.BaseAddress!, "phone#s=" + session + "&c=" + _phoneCap + "&k=" + key).AbsoluteUri,
                    };
            }
            var remaining = expires - DateTimeOffset.UtcNow;
            if (remaining > TimeSpan.Zero) _stop.CancelAfter(remaining);
            try
            {
                await WebSocketAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (!_stop.IsCancellationRequested &&
                exception is WebSocketException or IOException or HttpRequestException or OperationCanceledException)
            {
                Update("waiting", "Ready for your phone over a secure web connection. Keep both screens open.", "https");
                await PollAsync().ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            Update("ended", "This transfer has expired or closed. Received drafts remain available; create a new QR code to continue.");
        }
        catch (SidecarRequestException limited) when (limited.Code == "Phone.SessionRequestLimit")
        {
            Update("error", "This transfer reached its request limit. Close this panel and create a new QR code.");
        }
        catch (Exception)
        {
            Update("error", "The phone transfer stopped. Received drafts remain available. You can still use Choose files from PC.");
        }
    }
}
