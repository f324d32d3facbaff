// Stand-in for the shop's SMTP mail server, which these machines lack. Built on the SmtpServer NuGet
// package: it listens on 127.0.0.1 with STARTTLS on a certificate given on the command line, signs in a
// user when one is given (only over TLS), and keeps every message it accepts in the mail folder as
// <time>-<n>.eml (the message exactly as received) beside <time>-<n>.json (the envelope: sender,
// recipients, signed-in user, whether TLS was on), so a test can read recipients, subject and body back.
// With --crl it also serves the test authority's revocation list over HTTP on 127.0.0.1:<crl-port>, the
// address the server certificate names, because MailKit checks revocation (as it should) and a
// certificate with no reachable list fails that check.
//
//   dotnet AllaVia.SmtpStub.dll --dir MAILDIR --cert server.pfx [--cert-password P]
//       [--user NAME --password SECRET] [--crl FILE --crl-port N]
//
// It takes a free port and prints it as "listening 127.0.0.1:PORT starttls".
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

string? dir = null, certPath = null, certPassword = null, user = null, password = null, crl = null;
int crlPort = 0;
for (var i = 0; i < args.Length; i++)
{
    string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + args[i]);
    switch (args[i])
    {
        case "--dir": dir = Next(); break;
        case "--cert": certPath = Next(); break;
        case "--cert-password": certPassword = Next(); break;
        case "--user": user = Next(); break;
        case "--password": password = Next(); break;
        case "--crl": crl = Next(); break;
        case "--crl-port": crlPort = int.Parse(Next()); break;
        default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
    }
}
if (dir is null || certPath is null)
{
    Console.Error.WriteLine("usage: --dir MAILDIR --cert server.pfx [--cert-password P] [--user U --password P] [--crl FILE --crl-port N]");
    return 2;
}
if ((user is null) != (password is null)) { Console.Error.WriteLine("--user and --password go together"); return 2; }
Directory.CreateDirectory(dir);
var certificate = X509CertificateLoader.LoadPkcs12FromFile(certPath, certPassword);

// SmtpServer binds the port it is given, so a free one is found first.
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
probe.Stop();

var builder = new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port))
        .IsSecure(false)
        .Certificate(certificate)
        .SupportedSslProtocols(SslProtocols.Tls12 | SslProtocols.Tls13)
        .AllowUnsecureAuthentication(false)
        .AuthenticationRequired(user is not null));

var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new FolderStore(dir));
if (user is not null)
    services.Add(new DelegatingUserAuthenticator((name, secret) => name == user && secret == password));

var server = new SmtpServer.SmtpServer(builder.Build(), services);
server.SessionFaulted += (_, e) => Console.Error.WriteLine("session faulted: " + e.Exception.Message);
var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
var running = server.StartAsync(stop.Token);
if (crl is not null)
{
    // The revocation list is read per request, so a list renewed by start.sh is served at once.
    var http = new HttpListener();
    http.Prefixes.Add($"http://127.0.0.1:{crlPort}/");
    try
    {
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                try
                {
                    var context = await http.GetContextAsync();
                    var body = await File.ReadAllBytesAsync(crl);
                    context.Response.ContentType = "application/pkix-crl";
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
                catch (Exception ex) when (ex is HttpListenerException or IOException) { }
            }
        });
        Console.WriteLine($"revocation list http://127.0.0.1:{crlPort}/");
    }
    catch (HttpListenerException ex)
    {
        // Another stand-in started from the same state folder already serves the same list.
        Console.Error.WriteLine($"revocation list port {crlPort} not served here: {ex.Message}");
    }
}
Console.WriteLine($"listening 127.0.0.1:{port} starttls");
Console.WriteLine("mail folder " + Path.GetFullPath(dir));
try { await running; } catch (OperationCanceledException) { }
return 0;

static class Address
{
    public static string Of(IMailbox box) => box.Host is { Length: > 0 } ? box.User + "@" + box.Host : box.User;
}

/// <summary>Writes each accepted message as .eml and its envelope as .json in the mail folder.</summary>
sealed class FolderStore(string dir) : IMessageStore
{
    static int count;

    public async Task<SmtpResponse> SaveAsync(SmtpServer.ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken token)
    {
        var name = $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Interlocked.Increment(ref count):D4}";
        var path = Path.Combine(dir, name);
        await using (var file = File.Create(path + ".eml.part"))
            foreach (var segment in buffer)
                await file.WriteAsync(segment, token);
        var envelope = new
        {
            from = Address.Of(transaction.From),
            to = transaction.To.Select(Address.Of).ToArray(),
            user = context.Authentication.IsAuthenticated ? context.Authentication.User : null,
            secure = context.Pipe.IsSecure,
            receivedUtc = DateTimeOffset.UtcNow,
        };
        await File.WriteAllTextAsync(path + ".json", JsonSerializer.Serialize(envelope), token);
        File.Move(path + ".eml.part", path + ".eml");
        Console.WriteLine($"received {name}.eml from {envelope.from} to {string.Join(", ", envelope.to)}");
        return SmtpResponse.Ok;
    }
}
