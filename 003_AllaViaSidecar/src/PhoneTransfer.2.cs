#nullable enable
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.Store;

namespace AllaVia.Sidecar;

/// <summary>One short-lived, bounded WebSocket pairing and encrypted file transfer.</summary>
internal sealed partial class PhoneTransfer : IDisposable
{
    internal const string ProductionOrigin = "https://upload.phone-relay.example/";
    internal const string StagingOrigin = "https://phone-upload-staging.relay.example/";
    private readonly object gate = new();
    private readonly AttachmentDraftStore drafts;
    private readonly string scope;
    private readonly FileDestination destination;
    private readonly string purpose;
    private readonly CancellationTokenSource stop = new();
    private readonly HttpClient client;
    private readonly HttpMessageInvoker socketHttp;
    private readonly string desktopCap = Token();
    private readonly string phoneCap = Token();
    private readonly byte[] master = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<Guid, FileDraft> incoming = [];
    private PhoneStatus status;
    private string? session;
    private PhoneCipher? cipher;
    private long lastSequence;
    private string? lastRequest;
    private string? lastReply;
    private bool stopped;
    private readonly bool simulateBlockedWebSocket;
    /// <summary>
    /// Fixed when the transfer is created, and shared by the expiry clamp in CreateSessionAsync.
    /// </summary>
    private readonly DateTimeOffset localDeadline = DateTimeOffset.UtcNow.AddMinutes(30);
    private readonly bool production;
    private readonly string? creationBody;
    private readonly string? stagingKey;

    internal Task Completion { get; }

    internal static Uri ResolveEndpoint(string? endpoint, bool testHooks, string? stagingKey = null)
    {
        if (!string.IsNullOrWhiteSpace(endpoint)) return LocalTrialEndpoint(endpoint, testHooks, stagingKey);
        return new(ProductionOrigin);
    }

    internal static Uri LocalTrialEndpoint(string? endpoint, bool testHooks, string? stagingKey = null)
    {
        // Only two endpoints pass, and only with test hooks on: plain HTTP to loopback on port
        // 8787, or the exact staging origin with a 43-character URL-safe key. Any path, query,
        // fragment or user info is refused.
        if (testHooks && Uri.TryCreate(endpoint, UriKind.Absolute, out Uri? uri)
            && uri.AbsolutePath == "/" && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment) && string.IsNullOrEmpty(uri.UserInfo)
            && ((uri.Scheme == Uri.UriSchemeHttp && uri.Host is "127.0.0.1" or "localhost" && uri.Port == 8787)
                || (uri.AbsoluteUri == StagingOrigin && stagingKey?.Length == 43
                    && stagingKey.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))))
        {
            return uri;
        }
        throw new SidecarRequestException("Phone.InvalidEndpoint",
            "The phone-upload address is not supported. Use the normal application settings.");
    }

    internal PhoneTransfer(
        AttachmentDraftStore drafts,
        string scope,
        FileDestination destination,
        string purpose,
        string label,
        Uri endpoint,
        bool simulateBlockedWebSocket = false,
        string? stagingKey = null,
        HttpMessageHandler? transport = null,
        LicenseInstallation? licensing = null,
        bool licenseConsent = false)
    {
        // Photos may not target a calibration destination; evidence may target any kind.
        if (purpose is not ("photo" or "evidence") || (purpose == "photo" && destination.Kind == "calibration"))
            throw new SidecarRequestException("Phone.Invalid",
                "Choose a gage photo or evidence-file destination.");
        production = endpoint.AbsoluteUri == ProductionOrigin;
        if (production)
        {
            if (!licenseConsent)
                throw new SidecarRequestException("Phone.ConsentRequired",
                    "Confirm the business-license check before creating a phone-upload code.");
            if (licensing is null)
                throw new SidecarRequestException("License.Required",
                    "Add a valid business license before starting phone uploads.");
            // The license bytes are cleared from memory once they have been encoded into the
            // creation body.
            byte[] licenseBytes = licensing.ReadVerifiedUploadBytes();
            try
            {
                creationBody = JsonSerializer.Serialize(new PhoneModels.DesktopCreateLicensed(
                    1, Hash(desktopCap), Hash(phoneCap), Convert.ToBase64String(licenseBytes)));
            }
            finally { CryptographicOperations.ZeroMemory(licenseBytes); }
        }
        else
        {
            // Non-production endpoints are checked again with test hooks forced on, so calling
            // this constructor directly cannot skip the endpoint rules.
            LocalTrialEndpoint(endpoint.AbsoluteUri, true, stagingKey);
            if (licensing is not null)
                throw new SidecarRequestException("Phone.InvalidEndpoint",
                    "Business licenses are checked only by the production phone-upload service.");
            creationBody = JsonSerializer.Serialize(new PhoneModels.DesktopCreate(1, Hash(desktopCap), Hash(phoneCap)));
        }
        this.drafts = drafts;
        this.scope = scope;
        this.destination = destination;
        this.purpose = purpose;
        this.simulateBlockedWebSocket = simulateBlockedWebSocket;
        this.stagingKey = endpoint.AbsoluteUri == StagingOrigin ? stagingKey : null;
        status = new("starting", "Starting a private transfer…", null, label, purpose, 0, 0, null, "connecting");
        // Redirects are not followed, so a relay response cannot move bearer-authorized requests
        // to another address. The client has no overall timeout because every call passes its own
        // cancellation token.
        client = new(transport ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = endpoint,
            Timeout = Timeout.InfiniteTimeSpan
        };
        socketHttp = new(new SocketsHttpHandler { AllowAutoRedirect = false });
        // This hard stop matches the local 30-minute deadline.
        stop.CancelAfter(TimeSpan.FromMinutes(30));
        Completion = Task.Run(RunAsync);
    }

    internal PhoneStatus Status { get { lock (gate) return status; } }
    internal bool Active { get { lock (gate) return !stopped && status.State is not ("ended" or "error"); } }
    internal bool Targets(FileDestination value) => value.Kind == destination.Kind && value.Id == destination.Id;

    private void Update(string state, string message, string? transport = null)
    {
        lock (gate)
        {
            // After Dispose the status stays at "ended" and later updates are dropped.
            if (stopped) return;
            status = status with
            {
                State = state,
                Message = message,
                Transport = transport ?? status.Transport,
                QrUrl = state is "ended" or "error" ? null : status.QrUrl
            };
        }
    }

    /// <summary>
    /// 32 random bytes give 44 Base64 characters with one '=' pad, leaving a 43-character URL-safe
    /// token after trimming.
    /// </summary>
    private static string Token() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only these SHA-256 hashes of the capabilities go into the creation request. The desktop
    /// capability itself is sent later as the bearer token.
    /// </summary>
    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    private string Route(string action) => $"api/sessions/{session}/{action}";

    private async Task<HttpResponseMessage> RequestAsync(
        HttpMethod method, string route, string? body = null, CancellationToken? cancellation = default)
    {
        using var request = new HttpRequestMessage(method, route);
        request.Headers.Authorization = new("Bearer", desktopCap);
        request.Headers.Add("X-GK-Role", "desktop");
        // The staging key is attached only to session creation.
        if (route == "api/sessions" && stagingKey is not null)
            request.Headers.Add("X-GK-Staging-Key", stagingKey);
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellation ?? stop.Token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The Content-Length check rejects large bodies early. The running total catches bodies with
    /// no declared length or a wrong one. The default limit is 512 KiB (524,288 bytes).
    /// </summary>
    private static async Task<string> ReadBoundedAsync(
        HttpResponseMessage response, CancellationToken cancellation, int maximumBytes = 524_288,
        bool requireSuccess = true)
    {
        if (requireSuccess) response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > maximumBytes)
            throw new InvalidDataException("Relay response too large.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            int count = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false);
            if (count == 0) break;
            if (output.Length + count > maximumBytes) throw new InvalidDataException("Relay response too large.");
            output.Write(buffer, 0, count);
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    private async Task<(string Id, DateTimeOffset Expires)?> CreateSessionAsync(
        string body, CancellationToken cancellation)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                using var attemptDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                // Each attempt has its own limit: 5 s in production, 15 s otherwise.
                attemptDeadline.CancelAfter(TimeSpan.FromSeconds(production ? 5 : 15));
                using var created = await RequestAsync(HttpMethod.Post, "api/sessions", body, attemptDeadline.Token)
                    .ConfigureAwait(false);
                // In production a 503 is retried on attempts 0 and 1 after 200 ms and then 400 ms,
                // so at most three requests are made.
                if (production && created.StatusCode == HttpStatusCode.ServiceUnavailable && attempt < 2)
                {
                    await Task.Delay(200 * (attempt + 1), cancellation).ConfigureAwait(false);
                    continue;
                }
                if (created.StatusCode != HttpStatusCode.Created)
                {
                    string message = created.StatusCode switch
                    {
                        HttpStatusCode.Forbidden => production
                            ? "The service could not authorize phone uploads for this license. Files on this computer still work."
                            : "Private trial access was refused. Local file selection still works.",
                        HttpStatusCode.Conflict => "This pairing request could not be reused. Close this panel and create a new QR code.",
                        HttpStatusCode.Gone => "This transfer has expired or closed. Create a new QR code to continue.",
                        HttpStatusCode.TooManyRequests => "The phone-upload session or request allowance was reached. Try later or select files on this computer.",
                        HttpStatusCode.ServiceUnavailable => "Phone uploads are temporarily unavailable. Files on this computer still work.",
                        _ => "Could not start the phone transfer. Local file selection still works.",
                    };
                    Update("error", message);
                    return null;
                }
                using var document = JsonDocument.Parse(
                    await ReadBoundedAsync(created, attemptDeadline.Token, maximumBytes: 4096, requireSuccess: true).ConfigureAwait(false));
                var root = document.RootElement;
                // The id must be exactly 64 lowercase hex characters because it is placed directly
                // into every request route.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var version)
                    || !version.TryGetInt32(out int v) || v != 1
                    || !root.TryGetProperty("id", out var idElement)
                    || idElement.ValueKind != JsonValueKind.String
                    || idElement.GetString() is not { Length: 64 } id || id.Any(ch => !char.IsAsciiHexDigitLower(ch)))
                    throw new InvalidDataException("Invalid phone session response.");
                session = id;
                if (!root.TryGetProperty("expires", out var expiresElement)
                    || !expiresElement.TryGetInt64(out long expiresMilliseconds))
                    throw new InvalidDataException("Invalid phone session response.");
                var expires = DateTimeOffset.FromUnixTimeMilliseconds(expiresMilliseconds);
                var now = DateTimeOffset.UtcNow;
                // Expiries already past, or more than 31 minutes ahead, are refused as invalid
                // responses.
                if (expires <= now || expires > now.AddMinutes(31))
                    throw new InvalidDataException("Invalid phone session expiry.");
                // The usable expiry is the earlier of the relay's expiry and the local 30-minute
                // deadline.
                return (id!, expires > localDeadline ? localDeadline : expires);
            }
            catch (Exception exception) when (production && attempt < 2 && !cancellation.IsCancellationRequested && IsTransient(exception))
            {
                // Safe only before the QR is displayed; no phone received a capability yet.
                await Task.Delay(200 * (attempt + 1), cancellation).ConfigureAwait(false);
            }
        }
    }

    private async Task WebSocketAsync()
    {
        if (simulateBlockedWebSocket) throw new WebSocketException("Synthetic blocked WebSocket.");
        using var socket = new System.Net.WebSockets.ClientWebSocket();
        var builder = new UriBuilder(new Uri(client.BaseAddress!, Route("socket")))
        {
            // An https relay base uses wss, and anything else uses ws.
            Scheme = client.BaseAddress!.Scheme == "https" ? "wss" : "ws"
        };
        // One 5-second limit covers connecting, sending hello and reading the pairing reply
        // together.
        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
        {
            connect.CancelAfter(TimeSpan.FromSeconds(5));
            await socket.ConnectAsync(builder.Uri, socketHttp, connect.Token).ConfigureAwait(false);
            await SendSocketAsync(socket, JsonSerializer.Serialize(
                new PhoneModels.DesktopHello("desktop", desktopCap)), connect.Token).ConfigureAwait(false);
            using var hello = JsonDocument.Parse(await ReceiveSocketAsync(socket, connect.Token).ConfigureAwait(false));
            DemandSessionRequestAllowance(hello.RootElement);
            // GetBoolean throws if "connected" is not a boolean, and that also ends pairing.
            if (!hello.RootElement.TryGetProperty("connected", out var connected) || !connected.GetBoolean())
                throw new WebSocketException("Pairing denied.");
        }
        Update("waiting", client.BaseAddress.AbsoluteUri == StagingOrigin
            ? "Private phone trial: use test files only. Ready for your phone; keep both screens open."
            : "Ready for your phone. Keep both screens open.", "websocket");
        while (!stop.IsCancellationRequested)
        {
            string message = await ReceiveSocketAsync(socket, stop.Token).ConfigureAwait(false);
            // The request-limit error is checked before the message reaches Handle.
            using (var request = JsonDocument.Parse(message))
                DemandSessionRequestAllowance(request.RootElement);
            string reply = Handle(message);
            await SendSocketAsync(socket, reply, stop.Token).ConfigureAwait(false);
        }
    }

    private static Task SendSocketAsync(
        System.Net.WebSockets.ClientWebSocket socket, string text, CancellationToken cancellation) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), System.Net.WebSockets.WebSocketMessageType.Text, true, cancellation);

    private static async Task<string> ReceiveSocketAsync(
        System.Net.WebSockets.ClientWebSocket socket, CancellationToken cancellation)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        System.Net.WebSockets.WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation).ConfigureAwait(false);
            // Any non-text frame, including a close frame, or a message over 512 KiB ends the
            // socket path.
            if (received.MessageType != System.Net.WebSockets.WebSocketMessageType.Text ||
                message.Length + received.Count > 524_288)
                throw new WebSocketException("Invalid relay frame.");
            message.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    private async Task PollAsync()
    {
        // The last message handled here and when it was handled, used to spot a repeat from the
        // relay.
        string? delivered = null;
        DateTimeOffset deliveredAt = DateTimeOffset.MinValue;
        while (!stop.IsCancellationRequested)
        {
            string message = await RelayAsync(HttpMethod.Get, Route("poll"), null).ConfigureAwait(false);
            // A repeated poll result is handed to Handle again only after 3 s. Handle returns its
            // cached reply, so the phone receives the answer again without the file operation
            // repeating.
            if (message.Length > 0 && (message != delivered || DateTimeOffset.UtcNow - deliveredAt > TimeSpan.FromSeconds(3)))
            {
                string reply = Handle(message);
                await RelayAsync(HttpMethod.Post, Route("message"), reply).ConfigureAwait(false);
                delivered = message;
                deliveredAt = DateTimeOffset.UtcNow;
            }
            // Polls are spaced 750 ms apart. Cancelling the session throws here and ends the loop.
            await Task.Delay(750, stop.Token).ConfigureAwait(false);
        }
    }

    private async Task<string> RelayAsync(HttpMethod method, string route, string? body = null)
    {
        // Backoff between failed relay calls runs 750, 1500, 3000, 6000 ms, then stays at 10 s.
        // The first success after a failure restores the status message.
        int delay = 750;
        while (true)
        {
            stop.Token.ThrowIfCancellationRequested();
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                using var response = await RequestAsync(method, route, body, deadline.Token).ConfigureAwait(false);
                // A 429 carrying SessionRequestLimit throws a non-transient error that ends the
                // transfer. Any other 429 falls through to the success check below, and its
                // HttpRequestException is retried as transient.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    try
                    {
                        using var document = JsonDocument.Parse(await ReadBoundedAsync(
                            response, deadline.Token, maximumBytes: 4096, requireSuccess: false).ConfigureAwait(false));
                        DemandSessionRequestAllowance(document.RootElement);
                    }
                    catch (Exception exception) when (exception is JsonException or InvalidDataException) { }
                }
                string message = await ReadBoundedAsync(response, deadline.Token).ConfigureAwait(false);
                if (delay > 750) SetConnectionMessage("Connection restored. Keep both screens open; received files remain drafts until Save.");
                return message;
            }
            catch (Exception exception) when (!stop.IsCancellationRequested && IsTransient(exception))
            {
                SetConnectionMessage("Connection interrupted. Reconnecting automatically; keep both screens open. Received drafts remain safe.");
                await Task.Delay(delay, stop.Token).ConfigureAwait(false);
                delay = Math.Min(delay * 2, 10_000);
            }
        }
    }

    private static void DemandSessionRequestAllowance(JsonElement message)
    {
        if (message.ValueKind == JsonValueKind.Object && message.TryGetProperty("error", out var error)
            && error.ValueKind == JsonValueKind.String && error.GetString() == "SessionRequestLimit")
            throw new SidecarRequestException("Phone.SessionRequestLimit", "This transfer reached its request limit.");
    }

    /// <summary>
    /// A null status code means no HTTP response arrived. Cancellations include the per-call
    /// timeouts, and callers exclude cancellation of the whole session through their own filters.
    /// </summary>
    private static bool IsTransient(Exception exception) =>
        exception is HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
            or >= HttpStatusCode.InternalServerError } or OperationCanceledException or IOException;

    private void SetConnectionMessage(string message)
    {
        lock (gate)
            if (!stopped) status = status with { Message = message, Transport = "https" };
    }

    private string Handle(string message)
    {
        lock (gate)
        {
            stop.Token.ThrowIfCancellationRequested();
            // A byte-identical retransmission gets the cached reply without decrypting again.
            // Sequence, last request and last reply are only updated together at the end, so a
            // request that fails to decrypt or arrives out of order leaves them unchanged.
            if (message == lastRequest) return lastReply!;
            var (sequence, root) = cipher!.Decrypt(message);
            // Sequences must rise by exactly one. After request 4 only 5 is accepted; a repeat of
            // 4 is answered by the cache above only if its ciphertext is identical.
            if (sequence != lastSequence + 1) throw new CryptographicException("Out of sequence request.");
            string requestIdText = root.GetProperty("requestId").GetString()!;
            if (!Guid.TryParse(requestIdText, out _)) throw new InvalidDataException("Invalid request identity.");
            object payload;
            try
            {
                payload = Execute(root);
            }
            catch (Exception exception) when (exception is SidecarRequestException or InvalidStoreCommandException
                or IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
            {
                payload = new PhoneModels.FileRejected(
                    "FileRejected",
                    "The computer could not accept this file. Check its Files panel and available disk space. No saved record was changed.");
                // A rejected file still advances the sequence and caches this reply, so the phone
                // receives FileRejected instead of losing the connection. Exceptions outside this
                // list escape Handle and end the transfer.
                status = status with { State = "receiving", Message = "A file was rejected. Received drafts are retained for review." };
            }
            lastReply = cipher.Encrypt(new PhoneModels.Response<object>(requestIdText, payload));
            lastRequest = message;
            lastSequence = sequence;
            return lastReply;
        }
    }

    /// <summary>
    /// Runs only from Handle, under the gate lock, so status and the incoming drafts are changed by
    /// one request at a time.
    /// </summary>
    private object Execute(JsonElement request)
    {
        string action = request.GetProperty("action").GetString()!;
        if (action == "hello")
        {
            status = status with { State = "paired", Message = "Phone connected. Choose photos or a PDF on your phone." };
            // Chunks are 256 KiB. Files may be up to 2 MiB for photos and 25 MiB for evidence.
            return new PhoneModels.ServerHello(status.Destination, purpose, 256 * 1024, purpose == "photo" ? 2 * 1024 * 1024 : 25 * 1024 * 1024);
        }
        var fileId = request.GetProperty("fileId").GetGuid();
        if (fileId == Guid.Empty) throw new SidecarRequestException("Phone.Invalid", "Invalid file identity.");
        if (action == "begin")
        {
            // A second begin for the same file is refused. A retry must resend the identical
            // encrypted request, which Handle answers from its cache.
            if (incoming.ContainsKey(fileId)) throw new SidecarRequestException("Phone.Invalid", "Use the original request to retry this file.");
            int length = request.GetProperty("length").GetInt32();
            // Limits are one file per photo session and ten per evidence session. Declared lengths
            // of all files may total at most 100 MiB, so ten 10 MiB evidence files fill the
            // allowance.
            if (incoming.Count >= (purpose == "photo" ? 1 : 10) ||
                incoming.Values.Sum(file => file.Length) + length > 100L * 1024 * 1024)
                throw new SidecarRequestException("Phone.Limit", "The session file allowance is full.");
            var draft = drafts.Begin(scope, destination, purpose,
                request.GetProperty("filename").GetString()!, request.GetProperty("mimeType").GetString()!, length,
                request.GetProperty("sha256").GetString()!);
            incoming.Add(fileId, draft);
            status = status with { State = "receiving", Message = "Receiving a file into the original record's draft…" };
            return new PhoneModels.FileChunkResult(0);
        }
        // An unknown file id throws KeyNotFoundException, which Handle turns into a FileRejected
        // reply.
        var file = incoming[fileId];
        if (action == "chunk")
        {
            byte[] bytes = request.GetProperty("bytes").GetBytesFromBase64();
            int next = drafts.Write(file.Id, scope, request.GetProperty("offset").GetInt32(), bytes);
            // Counts the bytes of each chunk that is handled; cached repeats are not counted.
            status = status with { ReceivedBytes = status.ReceivedBytes + bytes.Length };
            return new PhoneModels.FileChunkResult(next);
        }
        if (action == "finish")
        {
            var finished = drafts.Finish(file.Id, scope);
            // Only the first finish of a file counts toward ReceivedFiles; finishing a completed
            // draft again does not count it twice.
            if (!file.Complete) status = status with { ReceivedFiles = status.ReceivedFiles + 1 };
            incoming[fileId] = finished;
            status = status with { State = "received", Message = "Received locally. Close this panel to review, then Save the record." };
            return new PhoneModels.Finished(true);
        }
        throw new SidecarRequestException("Phone.Invalid", "Unsupported file operation.");
    }

    /// <summary>
    /// Disposal can be called more than once; only the first call cancels the loops and sets the
    /// final status.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (stopped) return;
            stopped = true;
            stop.Cancel();
            // Status is set directly here because Update ignores changes once stopped is true.
            status = status with { State = "ended", QrUrl = null, Message = "Transfer closed. Received drafts remain available." };
        }
    }
}
