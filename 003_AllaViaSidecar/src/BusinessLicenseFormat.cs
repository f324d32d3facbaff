/*
 * Reads a .gklicense file and checks its issuer signature. The file is UTF-8 JSON
 * {"format":"AllaVia.BusinessLicense","version":1,"payload":"<base64>","signature":"<base64>"};
 * the payload is UTF-8 JSON {"licenseId":"<guid>","company":"<name>","issuedOn":"yyyy-MM-dd"} and
 * the signature covers the payload bytes exactly: ECDSA with SHA-256 (IEEE P1363) for an EC issuer
 * key, RSA PKCS#1 v1.5 with SHA-256 for an RSA issuer key, the key given as PEM.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal static class BusinessLicenseFormat
{
    internal const string Format = "AllaVia.BusinessLicense";

    /// <summary>
    /// Returns the license only when the signature verifies against the issuer key; anything
    /// else throws InvalidDataException.
    /// </summary>
    internal static BusinessLicense Verify(byte[] bytes, string publicKey)
    {
        byte[] payload, signature;
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || root.GetProperty("format").GetString() != Format
                || root.GetProperty("version").GetInt32() != 1)
                throw new InvalidDataException("This isn't a AllaVia business license.");
            payload = Convert.FromBase64String(root.GetProperty("payload").GetString()!);
            signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("This isn't a AllaVia business license.", exception);
        }
        if (!SignatureValid(payload, signature, publicKey))
            throw new InvalidDataException("This license was not issued for AllaVia or has been changed.");
        try
        {
            using var document = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            var company = root.GetProperty("company").GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(company))
                throw new InvalidDataException("The license names no business.");
            var id = Guid.ParseExact(root.GetProperty("licenseId").GetString()!, "D");
            var issued = DateOnly.ParseExact(root.GetProperty("issuedOn").GetString()!, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return new BusinessLicense(id, company, issued);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
            or InvalidOperationException or FormatException or ArgumentException)
        {
            throw new InvalidDataException("The license contents are not readable.", exception);
        }
    }

    private static bool SignatureValid(byte[] payload, byte[] signature, string publicKey)
    {
        try
        {
            // An SPKI PEM may hold either key kind; EC is tried first.
            try
            {
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(publicKey);
                return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException)
            {
                using var rsa = RSA.Create();
                rsa.ImportFromPem(publicKey);
                return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            throw new InvalidDataException("The license issuer key is not usable.", exception);
        }
    }
}
