using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllaVia.Sidecar;

/// <summary>Two authenticated HKDF-derived directional keys for one session.</summary>
internal sealed class PhoneCipher : IDisposable
{
    internal const int MaximumEnvelopeBytes = 512 * 1024;
    private readonly byte[] incoming;
    private readonly byte[] outgoing;
    private readonly string session;
    private long sent;

    internal PhoneCipher(byte[] masterKey, string session)
    {
        if (masterKey.Length != 32 || session.Length != 64 || session.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new CryptographicException("Invalid session key.");
        }
        this.session = session;
        // Separate keys per direction stop both sides from using one key and nonce for the same
        // sequence; the phone encrypts with the "phone" key.
        incoming = Derive(masterKey, "phone");
        outgoing = Derive(masterKey, "desktop");
    }

    private byte[] Derive(byte[] master, string direction) => HKDF.DeriveKey(
        HashAlgorithmName.SHA256, master, 32,
        Encoding.UTF8.GetBytes(session), Encoding.UTF8.GetBytes("allavia-phone/v1/" + direction));

    /// <summary>
    /// The nonce is four zero bytes, then the sequence as a big-endian 64-bit value. For example, 5
    /// gives eleven zero bytes then 05. The cap allows 5000 messages per direction per session.
    /// </summary>
    private static byte[] Nonce(long sequence)
    {
        if (sequence is < 1 or > 5000)
        {
            throw new CryptographicException("Invalid message sequence.");
        }
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), sequence);
        return nonce;
    }

    /// <summary>
    /// Changing seq in an envelope changes both nonce and AAD, so the tag check fails.
    /// </summary>
    private byte[] Aad(string direction, long sequence) =>
        Encoding.UTF8.GetBytes($"allavia-phone/v1|{session}|{direction}|{sequence}");

    internal string Encrypt(object value)
    {
        // The counter advances before any check, so a sequence is never used twice even if
        // encryption throws.
        var sequence = ++sent;
        var data = JsonSerializer.SerializeToUtf8Bytes(value, Protocol.JsonOptions);
        // 380,000 bytes plus the 16-byte tag is 506,688 Base64 characters, which leaves room for
        // the JSON wrapper under MaximumEnvelopeBytes.
        if (data.Length > 380_000)
        {
            throw new CryptographicException("Message too large.");
        }
        var cipher = new byte[data.Length + 16];
        using var gcm = new AesGcm(outgoing, 16);
        gcm.Encrypt(Nonce(sequence), data, cipher.AsSpan(0, data.Length), cipher.AsSpan(data.Length),
            Aad("desktop", sequence));
        return JsonSerializer.Serialize(new { seq = sequence, cipher = Convert.ToBase64String(cipher) },
            Protocol.JsonOptions);
    }

    internal (long Sequence, JsonElement Root) Decrypt(string envelope)
    {
        if (envelope.Length > MaximumEnvelopeBytes)
        {
            throw new CryptographicException("Message too large.");
        }
        using var document = JsonDocument.Parse(envelope);
        var sequence = document.RootElement.GetProperty("seq").GetInt64();
        var combined = document.RootElement.GetProperty("cipher").GetBytesFromBase64();
        // The ciphertext is followed by the 16-byte tag, so exactly 16 bytes means an empty body.
        if (combined.Length < 16)
        {
            throw new CryptographicException("Invalid encrypted message.");
        }
        var data = new byte[combined.Length - 16];
        using var gcm = new AesGcm(incoming, 16);
        gcm.Decrypt(Nonce(sequence), combined.AsSpan(0, data.Length), combined.AsSpan(data.Length),
            data, Aad("phone", sequence));
        using var body = JsonDocument.Parse(data);
        // Clone is needed because the document is disposed on return.
        return (sequence, body.RootElement.Clone());
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(incoming);
        CryptographicOperations.ZeroMemory(outgoing);
    }
}

/// <summary>Live phone transfer state.</summary>
internal sealed record PhoneStatus(
    string State, string Message, string? QrUrl, string? Destination, string Purpose,
    long ReceivedBytes, int ReceivedFiles, DateTimeOffset? ExpiresUtc, string Transport);
