/*
 * Runs one phone-upload transfer from the desktop side. The constructor checks the endpoint and
 * builds the session-creation body, which includes license bytes only for the production origin.
 * It then starts RunAsync as Completion. CreateSessionAsync registers a relay session that carries
 * only SHA-256 hashes of two random capability tokens, and phone messages then arrive over a
 * WebSocket or through HTTP polling via RelayAsync. Each message goes through Handle, which
 * decrypts it with _cipher, requires the next sequence number and answers a repeated message with
 * the cached reply. Execute turns the hello, begin, chunk and finish actions into
 * AttachmentDraftStore calls. _status changes only under _gate, and after Dispose sets _stopped it
 * no longer changes.
 */
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.Importing;

namespace AllaVia.Sidecar;

internal sealed partial class PhoneTransfer : IDisposable
{
    private readonly object _gate = new();
    private readonly AttachmentDraftStore _drafts;
    private readonly string _scope;
    private readonly FileDestination _destination;
    private readonly string _purpose;
    private readonly CancellationTokenSource _stop = new();
    private readonly HttpClient _client;
    private readonly HttpMessageInvoker _socketHttp;
    /// <summary>
    /// Two 43-character random tokens. The desktop token is sent as the Bearer credential and in
    /// the socket handshake. The relay receives only the hashes of both tokens in the creation
    /// body.
    /// </summary>
    private readonly string _desktopCap = Token();
    private readonly string _phoneCap = Token();
    private readonly byte[] _master = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Keyed by the phone's own fileId, which differs from the draft Guid that AttachmentDraftStore
    /// uses.
    /// </summary>
    private readonly Dictionary<Guid, FileDraft> _incoming = new();
    private PhoneStatus _status;
    private string _session;
    private PhoneCipher _cipher;
    /// <summary>
    /// Starts at 0, so the first request Handle accepts must carry sequence 1.
    /// </summary>
    private long _lastSequence;
    /// <summary>
    /// Last request ciphertext and its reply. Handle uses them to answer an exact resend without
    /// running it a second time.
    /// </summary>
    private string _lastRequest;
    private string _lastReply;
    private bool _stopped;
    private readonly bool _simulateBlockedWebSocket;
    /// <summary>
    /// Fixed 30 minutes after construction. It also caps the expiry accepted from the relay and
    /// matches the CancelAfter on _stop.
    /// </summary>
    private readonly DateTimeOffset _localDeadline = DateTimeOffset.UtcNow.AddMinutes(30);
    private readonly bool _production;
    private string _creationBody;
    private string _stagingKey;

    internal Task Completion { get; }
    internal const string ProductionOrigin = "https://upload.example/";
    internal const string StagingOrigin =
        "https://phone-upload-staging.example/";

    /// <summary>
    /// A blank endpoint means the production origin. Any other value must pass LocalTrialEndpoint.
    /// </summary>
    internal static Uri ResolveEndpoint(string endpoint, bool testHooks,
        string stagingKey = null) =>
        string.IsNullOrWhiteSpace(endpoint) ? new Uri(ProductionOrigin) :
        LocalTrialEndpoint(endpoint, testHooks, stagingKey);

    internal static Uri LocalTrialEndpoint(string endpoint, bool testHooks,
        string stagingKey = null)
    {
        if (testHooks && Uri.TryCreate(endpoint, UriKind.Absolute, out var candidate) &&
            candidate.AbsolutePath == "/" && string.IsNullOrEmpty(candidate.Query) &&
            string.IsNullOrEmpty(candidate.Fragment) && string.IsNullOrEmpty(candidate.UserInfo) &&
            ((candidate.Scheme == "http" &&
              candidate.Host is "127.0.0.1" or "localhost" && candidate.Port == 8787) ||
             candidate.AbsoluteUri == StagingOrigin &&
             stagingKey is { Length: 43 } &&
             stagingKey.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
            return candidate;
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
        string stagingKey = null,
        HttpMessageHandler transport = null,
        LicenseInstallation licensing = null,
        bool licenseConsent = false)
    {
        // Calibration records take evidence only. Photos must go elsewhere, and Begin further
        // limits photos to gages.
        if (purpose is not ("photo" or "evidence") ||
            purpose == "photo" && destination.Kind == "calibration")
            throw new SidecarRequestException("Phone.Invalid", "Choose a gage photo or evidence-file destination.");
        // Production is chosen only on an exact match with ProductionOrigin. Every other endpoint
        // is checked again below as a trial endpoint.
        _production = endpoint.AbsoluteUri == ProductionOrigin;
        if (_production)
        {
            if (!licenseConsent) throw new SidecarRequestException("Phone.ConsentRequired", "Confirm the business-license check before creating a phone-upload code.");
            if (licensing == null) throw new SidecarRequestException("License.Required", "Add a valid business license before starting phone uploads.");
            // The license bytes are base64-encoded into the body and then zeroed in the finally
            // block, even when serialization throws.
            var license = licensing.ReadVerifiedUploadBytes();
            try
            {
                _creationBody = JsonSerializer.Serialize(new
                {
                    version = 1,
                    desktop = Hash(_desktopCap),
                    phone = Hash(_phoneCap),
                    license = Convert.ToBase64String(license),
                });
            }
            finally
            {
                CryptographicOperations.ZeroMemory(license);
            }
        }
        else
        {
            // Called for its exception only. testHooks is passed as true because this path is
            // reached only with an endpoint that was not production.
            LocalTrialEndpoint(endpoint.AbsoluteUri, true, stagingKey);
            if (licensing != null)
                throw new SidecarRequestException("Phone.InvalidEndpoint", "Phone upload can't check your license from this copy of AllaVia.");
            _creationBody = JsonSerializer.Serialize(new { version = 1, desktop = Hash(_desktopCap), phone = Hash(_phoneCap) });
        }
        _drafts = drafts;
        _scope = scope;
        _destination = destination;
        _purpose = purpose;
        _simulateBlockedWebSocket = simulateBlockedWebSocket;
        // The staging key is kept only for the staging origin. RequestAsync adds it solely to the
        // session-creation request.
        _stagingKey = endpoint.AbsoluteUri == StagingOrigin ? stagingKey : null;
        _status = new PhoneStatus("starting", "Starting a private transfer…", null, label,
            purpose, 0, 0, null, "connecting");
        // Redirects are turned off so a response cannot move the bearer token to another host. The
        // infinite client timeout leaves deadlines to the per-call cancellation tokens.
        _client = new HttpClient(transport ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = endpoint,
            Timeout = Timeout.InfiniteTimeSpan,
        };
        _socketHttp = new HttpMessageInvoker(new SocketsHttpHandler { AllowAutoRedirect = false });
        // The whole transfer is cancelled after 30 minutes, whatever its state.
        _stop.CancelAfter(TimeSpan.FromMinutes(30));
        Completion = Task.Run(RunAsync);
    }

    internal PhoneStatus Status { get { lock (_gate) return _status; } }
    /// <summary>
    /// False once disposed or after the status reaches "ended" or "error".
    /// </summary>
    internal bool Active { get { lock (_gate) return !_stopped && _status.State is not "ended" and not "error"; } }
    /// <summary>
    /// Matches on Kind and Id only, so any revision of the same record counts as the same target.
    /// </summary>
    internal bool Targets(FileDestination value) => value.Kind == _destination.Kind && value.Id == _destination.Id;

    private void Update(string state, string message, string transport = null)
    {
        lock (_gate)
        {
            // After Dispose the final "ended" status is kept and later updates are dropped.
            if (_stopped)
                return;
            _status = _status with
            {
                State = state,
                Message = message,
                Transport = transport ?? _status.Transport,
                QrUrl = state is "ended" or "error" ? null : _status.QrUrl,
            };
        }
    }

    /// <summary>
    /// Unpadded base64url: 32 bytes make 44 base64 characters, and trimming the single "=" leaves
    /// 43.
    /// </summary>
    private static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string Hash(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Valid only after CreateSessionAsync has set _session.
    /// </summary>
    private string Route(string action) => "api/sessions/" + _session + "/" + action;

    private async Task<HttpResponseMessage> RequestAsync(
        HttpMethod method,
        string route,
        string body = null,
        CancellationToken? cancellation = null)
    {
        using var request = new HttpRequestMessage(method, route);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _desktopCap);
        request.Headers.Add("X-GK-Role", "desktop");
        // Only the session-creation POST carries the staging key.
        if (route == "api/sessions" && _stagingKey != null)
            request.Headers.Add("X-GK-Staging-Key", _stagingKey);
        if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // ResponseHeadersRead returns before the body arrives, so callers read it through
        // ReadBoundedAsync with its size cap.
        return await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellation ?? _stop.Token).ConfigureAwait(false);
    }

    private static async Task<string> ReadBoundedAsync(
        HttpResponseMessage response,
        CancellationToken cancellation,
        int maximumBytes = 512 * 1024,
        bool requireSuccess = true)
    {
        // With requireSuccess false the body of an error response can still be read, as RelayAsync
        // does for 429 replies.
        if (requireSuccess) response.EnsureSuccessStatusCode();
        // The declared Content-Length is checked first, and the byte count is checked again while
        // reading, because the header may be missing or wrong.
        if (response.Content.Headers.ContentLength > maximumBytes)
            throw new InvalidDataException("Relay response too large.");
        await using var input = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, cancellation).ConfigureAwait(false)) != 0)
        {
            if (output.Length + read > maximumBytes) throw new InvalidDataException("Relay response too large.");
            output.Write(buffer, 0, read);
        }
        return Encoding.UTF8.GetString(output.ToArray());
    }

    private async Task<(string Id, DateTimeOffset Expires)?> CreateSessionAsync(
        string body,
        CancellationToken cancellation)
    {
        // Up to three attempts. Each attempt gets its own deadline of 5 seconds in production and
        // 15 seconds otherwise.
        const int attempts = 3;
        const int attemptSeconds = 5;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            try
            {
                using var attemptDeadline =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                attemptDeadline.CancelAfter(TimeSpan.FromSeconds(_production ? attemptSeconds : 15));
                using var created = await RequestAsync(HttpMethod.Post, "api/sessions", body,
                    attemptDeadline.Token).ConfigureAwait(false);
                // Only production retries a 503, after 200 ms and then 400 ms. A 503 on the third
                // attempt falls through to the error message.
                if (_production && created.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable && attempt < attempts - 1)
                {
                    await Task.Delay(200 * (attempt + 1), cancellation).ConfigureAwait(false);
                    continue;
                }
                // Any status other than 201 ends the transfer with a status message that fits the
                // code and returns null.
                if (created.StatusCode != System.Net.HttpStatusCode.Created)
                {
                    Update("error", created.StatusCode switch
                    {
                        System.Net.HttpStatusCode.Forbidden => _production
                            ? "The service could not authorize phone uploads for this license. You can still use Choose files from PC."
                            : "Private trial access was refused. You can still use Choose files from PC.",
                        System.Net.HttpStatusCode.Conflict => "This pairing request could not be reused. Close this panel and create a new QR code.",
                        System.Net.HttpStatusCode.Gone => "This transfer has expired or closed. Create a new QR code to continue.",
                        System.Net.HttpStatusCode.TooManyRequests => "Too many phone uploads were started recently. Try again later, or use Choose files from PC.",
                        System.Net.HttpStatusCode.ServiceUnavailable => "Phone uploads are unavailable right now. Close this panel and use Choose files from PC.",
                        _ => "Could not start the phone transfer. You can still use Choose files from PC.",
                    });
                    return null;
                }
                using var document = JsonDocument.Parse(
                    await ReadBoundedAsync(created, attemptDeadline.Token, 4096, true)
                        .ConfigureAwait(false));
                var root = document.RootElement;
                // The reply must be a JSON object with version 1 and an id of exactly 64 lowercase
                // hex characters.
                if (root.ValueKind != JsonValueKind.Object ||
                    !root.TryGetProperty("version", out var version) ||
                    !version.TryGetInt32(out var value) || value != 1 ||
                    !root.TryGetProperty("id", out var id) ||
                    id.ValueKind != JsonValueKind.String ||
                    id.GetString() is not { Length: 64 } identifier ||
                    identifier.Any(c => !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))))
                    throw new InvalidDataException("Invalid phone session response.");
                _session = identifier;
                if (!root.TryGetProperty("expires", out var expires) || !expires.TryGetInt64(out var milliseconds))
                    throw new InvalidDataException("Invalid phone session response.");
                var remote = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
                // The expiry is Unix milliseconds and must lie in the future and no more than 31
                // minutes ahead. The value returned is whichever is earlier, the relay expiry or
                // _localDeadline.
                if (remote <= DateTimeOffset.UtcNow || remote > DateTimeOffset.UtcNow.AddMinutes(31))
                    throw new InvalidDataException("Invalid phone session expiry.");
                return (identifier, remote < _localDeadline ? remote : _localDeadline);
            }
            catch (Exception exception) when (_production && attempt < attempts - 1 &&
                                              !cancellation.IsCancellationRequested &&
                                              IsTransient(exception))
            {
                await Task.Delay(200 * (attempt + 1), cancellation).ConfigureAwait(false);
            }
        }
        return null;
    }

    private async Task WebSocketAsync()
    {
        if (_simulateBlockedWebSocket)
            throw new WebSocketException("Synthetic blocked WebSocket.");
        using var socket = new ClientWebSocket();
        // Builds the socket URI from the relay base address, with https mapped to wss and http to
        // ws.
        var endpoint = new UriBuilder(new Uri(_client.BaseAddress, Route("socket")))
        {
            Scheme = _client.BaseAddress.Scheme == "https" ? "wss" : "ws",
        }.Uri;
        // Connecting, sending the role and capability, and reading the pairing reply must all
        // finish within 5 seconds.
        using (var connectDeadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
        {
            connectDeadline.CancelAfter(TimeSpan.FromSeconds(5));
            await socket.ConnectAsync(endpoint, _socketHttp, connectDeadline.Token).ConfigureAwait(false);
            await SendSocketAsync(socket, JsonSerializer.Serialize(new { role = "desktop", cap = _desktopCap }), connectDeadline.Token).ConfigureAwait(false);
            using var response = JsonDocument.Parse(await ReceiveSocketAsync(socket, connectDeadline.Token).ConfigureAwait(false));
            DemandSessionRequestAllowance(response.RootElement);
            // Pairing succeeds only when the reply has connected set to true. A request-limit
            // error is raised first by DemandSessionRequestAllowance.
            if (!response.RootElement.TryGetProperty("connected", out var connected) || !connected.GetBoolean())
                throw new WebSocketException("Pairing denied.");
        }
        Update("waiting",
            _client.BaseAddress.AbsoluteUri == StagingOrigin
                ? "Private phone trial: use test files only. Ready for your phone; keep both screens open."
                : "Ready for your phone. Keep both screens open.",
            "websocket");
        // Each phone message gets exactly one reply, sent before the next receive. Any exception
        // ends the loop.
        while (!_stop.IsCancellationRequested)
        {
            var text = await ReceiveSocketAsync(socket, _stop.Token).ConfigureAwait(false);
            using (var document = JsonDocument.Parse(text))
                DemandSessionRequestAllowance(document.RootElement);
            var reply = Handle(text);
            await SendSocketAsync(socket, reply, _stop.Token).ConfigureAwait(false);
        }
    }

    private static Task SendSocketAsync(
        ClientWebSocket socket,
        string text,
        CancellationToken cancellation) =>
        socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, cancellation);

    private static async Task<string> ReceiveSocketAsync(
        ClientWebSocket socket,
        CancellationToken cancellation)
    {
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation).ConfigureAwait(false);
            // Reassembles one logical message from its frames. Binary frames, close frames and
            // totals over 512 KiB throw.
            if (result.MessageType != WebSocketMessageType.Text ||
                output.Length + result.Count > 512 * 1024)
                throw new WebSocketException("Invalid relay frame.");
            output.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(output.ToArray());
    }

    /// <summary>
    /// Polls about every 750 ms. An empty body means no message is waiting.
    /// </summary>
    private async Task PollAsync()
    {
        string delivered = null;
        var deliveredAt = DateTimeOffset.MinValue;
        while (!_stop.IsCancellationRequested)
        {
            var message = await RelayAsync(HttpMethod.Get, Route("poll")).ConfigureAwait(false);
            if (message.Length > 0)
            {
                // The same message seen again within 3 seconds is skipped. After that it is
                // handled again, and Handle answers it from the cached reply, so its action does
                // not run twice.
                if (message != delivered || DateTimeOffset.UtcNow - deliveredAt > TimeSpan.FromSeconds(3))
                {
                    var reply = Handle(message);
                    await RelayAsync(HttpMethod.Post, Route("message"), reply).ConfigureAwait(false);
                    delivered = message;
                    deliveredAt = DateTimeOffset.UtcNow;
                }
            }
            await Task.Delay(750, _stop.Token).ConfigureAwait(false);
        }
    }

    private async Task<string> RelayAsync(HttpMethod method, string route, string body = null)
    {
        // Backoff runs 750, 1500, 3000 and 6000 ms, then stays at 10 s between retries until a
        // request succeeds or _stop is cancelled.
        var delay = 750;
        while (true)
        {
            _stop.Token.ThrowIfCancellationRequested();
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                using var response = await RequestAsync(method, route, body,
                    deadline.Token).ConfigureAwait(false);
                // A 429 body that names SessionRequestLimit ends the transfer. An unreadable body
                // is ignored, and the next ReadBoundedAsync then throws for the status, which
                // IsTransient treats as retryable.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    try
                    {
                        using var limited = JsonDocument.Parse(
                            await ReadBoundedAsync(response, deadline.Token, 4096, false)
                                .ConfigureAwait(false));
                        DemandSessionRequestAllowance(limited.RootElement);
                    }
                    catch (Exception exception) when (exception is JsonException or InvalidDataException) { }
                var result = await ReadBoundedAsync(response, deadline.Token).ConfigureAwait(false);
                // A delay above 750 ms means at least one retry happened, so the interruption
                // message is replaced.
                if (delay > 750)
                {
                    SetConnectionMessage("Connection restored. Keep both screens open; received files remain drafts until Save.");
                }
                return result;
            }
            catch (Exception exception) when (!_stop.IsCancellationRequested && IsTransient(exception))
            {
                SetConnectionMessage("Connection interrupted. Reconnecting automatically; keep both screens open. Received drafts remain safe.");
                await Task.Delay(delay, _stop.Token).ConfigureAwait(false);
                delay = Math.Min(delay * 2, 10_000);
            }
        }
    }

    /// <summary>
    /// Turns a relay error of "SessionRequestLimit" into SidecarRequestException
    /// "Phone.SessionRequestLimit". Any other message passes through unchanged.
    /// </summary>
    private static void DemandSessionRequestAllowance(JsonElement message)
    {
        if (message.ValueKind == JsonValueKind.Object &&
            message.TryGetProperty("error", out var code) &&
            code.ValueKind == JsonValueKind.String && code.GetString() == "SessionRequestLimit")
            throw new SidecarRequestException("Phone.SessionRequestLimit",
                "This transfer reached its request limit.");
    }

    /// <summary>
    /// Transient means an HttpRequestException with no status, 408, 429 or any 5xx, or any
    /// cancellation or I/O exception. The caller checks _stop separately so that a real stop is not
    /// retried.
    /// </summary>
    private static bool IsTransient(Exception exception) =>
        exception is HttpRequestException request &&
            (request.StatusCode is null or System.Net.HttpStatusCode.RequestTimeout or System.Net.HttpStatusCode.TooManyRequests ||
             (int)request.StatusCode.Value >= 500) ||
        exception is OperationCanceledException or IOException;

    private void SetConnectionMessage(string message)
    {
        lock (_gate)
        {
            if (!_stopped)
                _status = _status with { Message = message, Transport = "https" };
        }
    }

    private string Handle(string message)
    {
        lock (_gate)
        {
            _stop.Token.ThrowIfCancellationRequested();
            // An identical ciphertext gets the same encrypted reply without decryption, so a
            // resent chunk is not written twice.
            if (message == _lastRequest) return _lastReply;
            var (sequence, request) = _cipher.Decrypt(message);
            // Sequences must rise by exactly one. A gap or repeat inside a new ciphertext throws
            // CryptographicException, which is not caught here, and leaves the replay state
            // unchanged.
            if (sequence != _lastSequence + 1)
                throw new CryptographicException("Out of sequence request.");
            var id = request.GetProperty("requestId").GetString();
            if (!Guid.TryParse(id, out _))
                throw new InvalidDataException("Invalid request identity.");
            object response;
            try
            {
                response = Execute(request);
            }
            catch (Exception exception) when (exception is SidecarRequestException or
                AllaVia.Store.InvalidStoreCommandException or IOException or UnauthorizedAccessException or
                JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
            {
                // The phone sees the exception text only for Phone.Limit, Files.Invalid and
                // Files.Limit. Every other listed exception, including an unknown fileId's
                // KeyNotFoundException, gets one general message.
                var safe = exception is SidecarRequestException rejected && rejected.Code is "Phone.Limit" or "Files.Invalid" or "Files.Limit"
                    ? exception.Message
                    : "The computer could not accept this file. Check its Files panel and available disk space. No saved record was changed.";
                response = new { error = "FileRejected", message = safe };
                _status = _status with { State = "receiving", Message = safe };
            }
            // The sequence advances even when the request was rejected, so the phone gets an
            // encrypted error and can carry on with the next number.
            _lastReply = _cipher.Encrypt(new { requestId = id, result = response });
            _lastRequest = message;
            _lastSequence = sequence;
            return _lastReply;
        }
    }

    private object Execute(JsonElement request)
    {
        var action = request.GetProperty("action").GetString();
        if (action == "hello")
        {
            _status = _status with
            {
                State = "paired",
                Message = _purpose == "photo"
                    ? "Phone connected. Choose one photo on your phone."
                    : "Phone connected. Choose photos or a PDF on your phone.",
            };
            // Tells the phone the chunk size and per-file limit, matching AttachmentDraftStore's
            // 256 KiB chunks and 2 MiB and 25 MiB limits.
            return new
            {
                destination = _status.Destination,
                purpose = _purpose,
                chunkBytes = 256 * 1024,
                maximumFileBytes = _purpose == "photo" ? 2 * 1024 * 1024 : 25 * 1024 * 1024,
            };
        }
        var fileId = request.GetProperty("fileId").GetGuid();
        if (fileId == Guid.Empty) throw new SidecarRequestException("Phone.Invalid", "This file can't be matched. Send it again.");
        if (action == "begin")
        {
            // A fileId may begin only once. A retry must resend the original ciphertext, which
            // Handle answers from its cache.
            if (_incoming.ContainsKey(fileId))
                throw new SidecarRequestException("Phone.Invalid", "Use the original request to retry this file.");
            var length = request.GetProperty("length").GetInt32();
            var filename = request.GetProperty("filename").GetString()!;
            var extension = Path.GetExtension(filename).ToLowerInvariant();
            // HEIC and HEIF get their own message. Other extensions must be PDF or one of four
            // image types, and photos may not be PDF.
            if (extension is ".heic" or ".heif")
                throw new SidecarRequestException("Files.Invalid",
                    "Export the HEIC/HEIF photo as JPEG or PNG, then send that copy.");
            if (extension is not (".pdf" or ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif") ||
                (_purpose == "photo" && extension == ".pdf"))
                throw new SidecarRequestException("Files.Invalid",
                    _purpose == "photo" ? "Send a JPEG, PNG, WebP or GIF photo." : "Send a PDF, JPEG, PNG, WebP or GIF file.");
            var maximum = _purpose == "photo" ? 2 * 1024 * 1024 : 25 * 1024 * 1024;
            if (length < 1 || length > maximum)
                throw new SidecarRequestException("Files.Invalid",
                    $"{filename} must be nonempty and no larger than {(_purpose == "photo" ? 2 : 25)} MB.");
            // Per-transfer limits: 1 photo or 10 evidence files, and 104857600 bytes in total, the
            // same 100 MiB as the store's scope limit. The store then applies its own per-scope
            // checks in Begin.
            if (_incoming.Count >= (_purpose == "photo" ? 1 : 10) || _incoming.Values.Sum(file => file.Length) + length > 104_857_600)
                throw new SidecarRequestException("Phone.Limit",
                    _purpose == "photo"
                        ? "This session already has a photo. Close the panel and save or discard it before sending another."
                        : "This session has reached its file limit. Close the panel and save or discard the received files before starting another transfer.");
            var file = _drafts.Begin(_scope, _destination, _purpose,
                filename, request.GetProperty("mimeType").GetString()!,
                length, request.GetProperty("sha256").GetString()!);
            _incoming.Add(fileId, file);
            _status = _status with { State = "receiving", Message = "Receiving a file into the original record's draft…" };
            return new { offset = 0 };
        }
        // An unknown fileId throws KeyNotFoundException here, which Handle turns into a
        // FileRejected reply.
        var active = _incoming[fileId];
        if (action == "chunk")
        {
            var bytes = request.GetProperty("bytes").GetBytesFromBase64();
            // The phone's offset must equal the bytes stored so far, or Write rejects the chunk.
            // The value returned to the phone is Write's result.
            var next = _drafts.Write(active.Id, _scope, request.GetProperty("offset").GetInt32(), bytes);
            _status = _status with { ReceivedBytes = _status.ReceivedBytes + bytes.Length };
            return new { offset = next };
        }
        if (action == "finish")
        {
            var completed = _drafts.Finish(active.Id, _scope);
            if (!active.Complete) _status = _status with { ReceivedFiles = _status.ReceivedFiles + 1 };
            _incoming[fileId] = completed;
            _status = _status with { State = "received", Message = "Received locally. Close this panel to review, then Save the record." };
            return new { received = true };
        }
        throw new SidecarRequestException("Phone.Invalid", "Unsupported file operation.");
    }

    /// <summary>
    /// Dispose can be called more than once. _stopped is set before cancelling, so status updates
    /// from a task that is still unwinding are ignored and the "ended" status stays.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            _stop.Cancel();
            _status = _status with { State = "ended", QrUrl = null, Message = "Transfer closed. Received drafts remain available." };
        }
        Completion.ContinueWith(_ =>
        {
            _client.Dispose();
            _socketHttp.Dispose();
            _stop.Dispose();
        }, TaskScheduler.Default);
    }
}
