using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using AllaVia.Store;

namespace AllaVia.Sidecar;

sealed class LicenseInstallation(string directory, string publicKey)
{
    internal string InstalledPath => Path.Combine(directory, "business.gklicense");

    internal static LicenseInstallation Production(string stateDirectory)
    {
        string? key = null;
        using Stream? stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("AllaVia.LicenseIssuer.pem");
        if (stream is not null) { using var reader = new StreamReader(stream); key = reader.ReadToEnd(); }
        return new(Path.Combine(stateDirectory, "License"), key!);
    }

    internal LicenseState State()
    {
        // Unlike Inspect, this reports a missing issuer key as a state instead of throwing.
        if (string.IsNullOrWhiteSpace(publicKey)) return new(false, "IssuerNotConfigured", "This build has no production license issuer configured. Records and recovery remain available.", null, null, null, null);
        try
        {
            if (!File.Exists(InstalledPath)) return new(false, "Missing", "Add your business license to enable editing and new reports. Saved records, backup and export remain available.", null, null, null, null);
            return Inspect(ReadBounded(InstalledPath));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return new(false, "Invalid", "The installed license could not be verified. Select its original file. Records, backup and export remain available.", null, null, null, null);
        }
    }

    internal LicenseState Inspect(byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(publicKey))
            throw new InvalidDataException("This build has no license issuer configured. No license or database was changed.");
        BusinessLicense license = BusinessLicenseFormat.Verify(bytes, publicKey);
        // The fingerprint is the uppercase SHA-256 hex of the exact file bytes, 64 characters
        // long.
        return new(true, "Valid", "Permanent business license. No internet, activation count or hardware lock.",
            license.Company, license.LicenseId, license.IssuedOn.ToString("yyyy-MM-dd"), Convert.ToHexString(SHA256.HashData(bytes)));
    }

    // A phone upload needs an installed license that verifies; the read bytes are
    // wiped when it does not.
    internal byte[] ReadVerifiedUploadBytes()
    {
        byte[]? bytes = null;
        try
        {
            bytes = ReadBounded(InstalledPath);
            Inspect(bytes);
            return bytes;
        }
        catch (Exception exception)
            when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
            throw new SidecarRequestException("License.Required", "Add a valid business license before starting phone uploads. Files on this computer remain available.");
        }
    }

    internal LicenseState Install(byte[] bytes, string expectedFingerprint)
    {
        // Verification comes first, so a rejected file leaves the directory untouched.
        LicenseState proposed = Inspect(bytes);
        Directory.CreateDirectory(directory);
        // Holding this lock file with FileShare.None serializes concurrent installs, so the state
        // read below cannot change before the swap.
        using var serialized = new FileStream(Path.Combine(directory, "install.lock"),
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        LicenseState current = State();
        // Reinstalling the same bytes returns without rewriting anything.
        if (current.Fingerprint == proposed.Fingerprint) return proposed;
        // The caller passes the fingerprint it reviewed. Any change since then aborts the install
        // without touching files.
        if (current.Fingerprint != expectedFingerprint)
            throw new InvalidDataException("The installed license changed. Review it again before replacing it.");
        string partial = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { stream.Write(bytes); stream.Flush(true); }
            // The replaced license is kept as previous.gklicense.
            if (File.Exists(InstalledPath)) File.Replace(partial, InstalledPath, Path.Combine(directory, "previous.gklicense"));
            else File.Move(partial, InstalledPath);
            return proposed;
        }
        finally
        {
            // Removes the partial file if writing or swapping failed. After a successful swap it
            // no longer exists.
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    internal static byte[] ReadBounded(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Empty files and files over 16 KiB are both rejected. The bound also makes the int cast
        // below exact.
        if (stream.Length is > 16_384 or 0)
            throw new InvalidDataException("Choose a AllaVia license file no larger than 16 KiB.");
        byte[] bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
}
