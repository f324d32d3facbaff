using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace AllaVia.Sidecar;

/// <summary>
/// Text copied from this computer and entered on another one to view the live shop. It grants no laptop-file or
/// Windows-account authority.
/// </summary>
internal sealed record ViewerInvitation(int Version, string Address, int Port, string Certificate, string Token)
{
    /// <summary>
    /// The code is the fixed prefix "GKVIEW1." followed by Base64 of the record's JSON, so the
    /// viewer receives the address, port, fingerprint and token together.
    /// </summary>
    internal string Encode() => "GKVIEW1." + Convert.ToBase64String(
        JsonSerializer.SerializeToUtf8Bytes(this, Protocol.JsonOptions));

    /// <summary>
    /// Reads a code made by Encode. Only version 1 with a local address, a port in range, a
    /// certificate fingerprint and a token is accepted.
    /// </summary>
    internal static ViewerInvitation Parse(string code)
    {
        const string prefix = "GKVIEW1.";
        ViewerInvitation? invitation = null;
        if (code.StartsWith(prefix, StringComparison.Ordinal) && code.Length < 8192)
            try
            {
                invitation = JsonSerializer.Deserialize<ViewerInvitation>(
                    Convert.FromBase64String(code[prefix.Length..]), Protocol.JsonOptions);
            }
            catch (Exception exception) when (exception is FormatException or JsonException) { }
        if (invitation is not { Version: 1 } || !IPAddress.TryParse(invitation.Address, out var address)
            || !IsLocalAddress(address) || invitation.Port is < 1 or > 65535
            || string.IsNullOrWhiteSpace(invitation.Certificate) || string.IsNullOrWhiteSpace(invitation.Token))
            throw new SidecarRequestException("Viewer.InvalidInvitation", "This viewing code is not valid. Copy the whole code from the sharing computer.");
        return invitation;
    }

    /// <summary>
    /// Only IPv4 loopback, private ranges (10/8, 172.16/12, 192.168/16) and link-local 169.254/16
    /// pass. IPv6 is always rejected.
    /// </summary>
    internal static bool IsLocalAddress(IPAddress ip) =>
        ip.AddressFamily == AddressFamily.InterNetwork && ip.GetAddressBytes() is var a &&
        (a[0] == 10 || a[0] == 127 || (a[0] == 192 && a[1] == 168) ||
         (a[0] == 172 && a[1] is >= 16 and <= 31) || (a[0] == 169 && a[1] == 254));

    /// <summary>
    /// Loopback is always offered and sorts last, so real network addresses come first.
    /// </summary>
    internal static string[] LocalAddresses() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address).Where(IsLocalAddress).Select(a => a.ToString()).Append("127.0.0.1")
        .Distinct().OrderBy(a => a == "127.0.0.1").ThenBy(a => a).ToArray();
}

/// <summary>One bounded framed-JSON exchange over a live local connection.</summary>
internal static class ViewerWire
{
    internal static async Task<JsonDocument> Read(Stream stream, int maximum, CancellationToken token)
    {
        var prefix = new byte[4];
        await stream.ReadExactlyAsync(prefix, token);
        int length = BinaryPrimitives.ReadInt32BigEndian(prefix);
        // Lengths of zero or below (including a set sign bit) and lengths over the caller's limit
        // are rejected before any buffer is allocated.
        if (length is < 1 || length > maximum)
            throw new InvalidDataException("Invalid Viewer frame.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, token);
        return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 32 });
    }
}

/// <summary>Serves the already-open lifetime catalog to TLS clients holding the invitation secret.</summary>
internal sealed class LiveViewerHost : IDisposable
{
    private readonly TcpListener listener;
    private readonly X509Certificate2 certificate;
    private readonly ConcurrentDictionary<System.Net.Sockets.TcpClient, byte> clients = new();
    private readonly CancellationTokenSource stopping = new();
    /// <summary>
    /// 32 random bytes become a 64-character hex token in the invitation. A new host means a new
    /// secret.
    /// </summary>
    private readonly byte[] secret = RandomNumberGenerator.GetBytes(32);
    private readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Func<JsonElement, object> read;
    private readonly Func<bool> authorized;
    private readonly Task listening;
    private int loopFinished, cleanupScheduled, disposed;
    internal ViewerInvitation Invitation { get; }
    internal bool Active => Volatile.Read(ref disposed) == 0;
    internal bool CheckAuthority()
    {
        if (Active && !authorized()) Stop();
        return Active;
    }

    internal LiveViewerHost(string address, int port, Func<JsonElement, object> read,
        Func<bool> authorized)
    {
        // Port 0 lets the system pick a free port. The actual port is read back into the
        // invitation after the listener starts.
        if (!ViewerInvitation.LocalAddresses().Contains(address) || (port != 0 && port is < 1024 or > 65535))
            throw new SidecarRequestException("Viewer.Address",
                "Choose this computer's local-network address and a port from 1024 to 65535.");
        this.read = read;
        this.authorized = authorized;
        // A new key and certificate are made for each host, so an older invitation's fingerprint
        // stops matching.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=AllaVia Live Viewer", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, true));
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5),
            DateTimeOffset.UtcNow.AddYears(1));
        // Reloading from PFX gives SslStream a private key it can use for the server handshake.
        // The PFX bytes hold that key, so they are zeroed.
        var pfx = cert.Export(X509ContentType.Pfx);
        try { certificate = X509CertificateLoader.LoadPkcs12(pfx, null,
            X509KeyStorageFlags.UserKeySet); }
        finally { CryptographicOperations.ZeroMemory(pfx); }
        listener = new TcpListener(IPAddress.Parse(address), port);
        try { listener.Start(8); }
        catch (SocketException)
        {
            // The listen loop has not started here, so this path must release everything itself
            // before throwing.
            certificate.Dispose();
            stopping.Dispose();
            CryptographicOperations.ZeroMemory(secret);
            throw new SidecarRequestException("Viewer.Listen",
                "Cannot start sharing on this address and port. Check the selected local address, or choose an unused port.");
        }
        catch
        {
            certificate.Dispose();
            stopping.Dispose();
            CryptographicOperations.ZeroMemory(secret);
            throw;
        }
        // GetCertHashString gives uppercase hex. The viewer decodes it with Convert.FromHexString,
        // which accepts either case.
        Invitation = new ViewerInvitation(1, address, ((IPEndPoint)listener.LocalEndpoint).Port,
            certificate.GetCertHashString(HashAlgorithmName.SHA256), Convert.ToHexString(secret));
        listening = Task.Run(Listen);
    }

    private async Task Listen()
    {
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                System.Net.Sockets.TcpClient connection;
                try { connection = await listener.AcceptTcpClientAsync(stopping.Token); }
                catch (SocketException ex) when (!stopping.IsCancellationRequested &&
                    ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    continue;
                }
                // At most 4 viewers at once. A connection accepted while Stop runs is closed
                // instead of served.
                if (!Active || clients.Count >= 4)
                {
                    connection.Dispose();
                    continue;
                }
                clients.TryAdd(connection, 0);
                _ = Serve(connection);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or
            ObjectDisposedException) { }
        finally
        {
            Stop();
            // Set this flag before checking for an empty set. A Serve finishing at the same moment
            // then either sees the flag or is already removed, so drained is always completed.
            Interlocked.Exchange(ref loopFinished, 1);
            if (clients.IsEmpty) drained.TrySetResult();
        }
    }

    private async Task Serve(System.Net.Sockets.TcpClient peer)
    {
        using (peer)
        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token))
        {
            // One 15 s budget covers the whole exchange: handshake, token, query, read and reply.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                using var tls = new SslStream(peer.GetStream(), false);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = certificate,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    AllowRenegotiation = false,
                    AllowTlsResume = false,
                }, timeout.Token);
                using var auth = await ViewerWire.Read(tls, 1024, timeout.Token);
                if (!auth.RootElement.TryGetProperty("token", out var t) || t.ValueKind != JsonValueKind.String)
                    return;
                // A token that is not valid hex throws here and the connection closes without a
                // reply.
                var offered = Convert.FromHexString(t.GetString()!);
                // Fixed-time comparison keeps timing from depending on how many leading bytes
                // match.
                if (offered.Length != secret.Length ||
                    !CryptographicOperations.FixedTimeEquals(offered, secret)) return;
                // Lost authority stops the whole host, not just this connection. It is checked
                // again before the reply, so a revocation during the read still sends no data.
                if (!authorized()) { Stop(); return; }
                object? response;
                using (var input = await ViewerWire.Read(tls, 8192, timeout.Token))
                {
                    // Only SidecarRequestException text reaches the viewer. Other listed failures
                    // get a generic message. Unlisted exceptions close the connection without a
                    // reply.
                    try { response = new { ok = true, result = read(input.RootElement) }; }
                    catch (Exception ex) when (ex is SidecarRequestException or
                        AllaVia.Store.StoreException or InvalidOperationException or
                        ArgumentException or KeyNotFoundException or JsonException or IOException)
                    {
                        response = new
                        {
                            ok = false,
                            message = ex is SidecarRequestException message ? message.Message :
                                "This saved record could not be read. Refresh or check it on the main shop computer.",
                        };
                    }
                    if (!authorized()) { Stop(); return; }
                    await Protocol.WriteFrameAsync(tls, response, timeout.Token);
                }
            }
            catch (Exception) { }
            finally
            {
                clients.TryRemove(peer, out _);
                if (Volatile.Read(ref loopFinished) != 0 && clients.IsEmpty) drained.TrySetResult();
            }
        }
    }

    private void Stop()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stopping.Cancel();
        listener.Stop();
        foreach (var client in clients.Keys)
            client.Dispose();
        // Certificate, secret and token source are released only once every Serve has finished,
        // because in-flight handshakes and comparisons still use them.
        if (Interlocked.Exchange(ref cleanupScheduled, 1) == 0) drained.Task.ContinueWith(_ =>
        {
            certificate.Dispose();
            CryptographicOperations.ZeroMemory(secret);
            stopping.Dispose();
        }, TaskScheduler.Default);
    }

    public void Dispose()
    {
        Stop();
        // This waits at most 20 s. Cleanup still runs later when drained completes.
        drained.Task.Wait(TimeSpan.FromSeconds(20));
    }
}

/// <summary>Authenticated, read-only client for a shop opened on another computer.</summary>
internal sealed class LiveViewerClient(ViewerInvitation invitation)
{
    internal async Task<JsonElement> ReadAsync(object query, CancellationToken cancellation = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // This is slightly longer than the host's 15 s, so the host normally gives up first.
        timeout.CancelAfter(TimeSpan.FromSeconds(17));
        try
        {
            using var socket = new System.Net.Sockets.TcpClient();
            await socket.ConnectAsync(IPAddress.Parse(invitation.Address), invitation.Port,
                timeout.Token);
            // Trust rests only on the SHA-256 fingerprint from the invitation. Chain, name and
            // validity dates are not checked.
            using var tls = new SslStream(socket.GetStream(), false,
                (_, actual, _, _) => actual is not null && CryptographicOperations.FixedTimeEquals(
                    actual.GetCertHash(HashAlgorithmName.SHA256),
                    Convert.FromHexString(invitation.Certificate)));
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = "AllaVia Live Viewer",
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                AllowRenegotiation = false,
                AllowTlsResume = false,
            }, timeout.Token);
            await Protocol.WriteFrameAsync(tls, new { token = invitation.Token }, timeout.Token);
            // This matches the host's 8192-byte query frame limit, so an oversized query fails
            // here instead of being dropped by the host.
            if (JsonSerializer.SerializeToUtf8Bytes(query, Protocol.JsonOptions).Length > 8192)
                throw new InvalidDataException("Viewer request too large.");
            await Protocol.WriteFrameAsync(tls, query, timeout.Token);
            using var response = await ViewerWire.Read(tls, 32 * 1024 * 1024, timeout.Token);
            if (!response.RootElement.GetProperty("ok").GetBoolean())
                throw new SidecarRequestException("Viewer.Refused",
                    response.RootElement.GetProperty("message").GetString() ?? "Viewer request refused.");
            // Clone lets the result outlive the disposed response document.
            return response.RootElement.GetProperty("result").Clone();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
            SocketException or AuthenticationException or OperationCanceledException or
            JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Every transport failure surfaces as this one message. The original exception is kept
            // under transportDiagnostic.
            throw new SidecarRequestException("Viewer.Disconnected",
                "Cannot read the live shop. Keep the main app open with sharing enabled, check the local network / Windows firewall, or ask for a new connection code. Previously displayed data is not current.")
            {
                Data = { ["transportDiagnostic"] = ex.ToString() },
            };
        }
    }
}
