/*
 * Saves a recovery key as a PDF kit at a path the user chooses. The kit is written to a temporary
 * file in the target folder, its SHA-256 is compared against the rendered bytes, and only then is
 * it moved into place. The optional delegates replace the native save dialog and the shell open;
 * when they are null, the built-in ones are used. Opening the kit for printing is optional, and
 * its failure leaves the save intact.
 */
using System.Security.Cryptography;
using AllaVia.Reports;

namespace AllaVia.Sidecar;

internal sealed class RecoveryKitAccess(
    Func<string, string?>? choose = null, Action<string>? open = null)
{
    internal object Save(string storePath, string key, bool openForPrint,
        bool sampleWatermark = false)
    {
        // Hyphens are stripped and letters upper-cased before the check for exactly 64 hex digits.
        // Sixteen hyphen-separated groups of four lowercase hex digits therefore pass, but inner
        // spaces are not removed and fail.
        var normalized = key.Replace("-", "").Trim().ToUpperInvariant();
        if (normalized.Length != 64 || !normalized.All(Uri.IsHexDigit))
        {
            throw new SidecarRequestException("InvalidRequest",
                "Generate a new recovery key before saving the kit.");
        }

        var defaultName =
            $"AllaVia-recovery-kit-{DateTime.Now:yyyyMMdd-HHmmss}.pdf";
        var path = (choose ?? NativeFileDialogs.ChooseRecoveryKit)(defaultName);
        // A cancelled dialog is a normal result, not an error.
        if (path is null)
            return new { saved = false, cancelled = true };

        var destination = Path.GetFullPath(path);
        // Rejects any extension other than .pdf (compared without regard to case) and the
        // database's own full path, compared ignoring case.
        if (Path.GetExtension(destination).ToLowerInvariant() != ".pdf"
            || destination.Equals(Path.GetFullPath(storePath), StringComparison.OrdinalIgnoreCase))
        {
            throw new SidecarRequestException("InvalidRequest",
                "Save the recovery kit as a separate PDF, never over the database.");
        }

        // Single requires exactly one current shop revision, otherwise it throws
        // InvalidOperationException.
        var current = AllaVia.Store.StoreReader.ReadCurrent<
            AllaVia.Store.ShopRevision>(storePath).Single();
        // The licensed name is printed when it is set, otherwise the shop's display name.
        var pdf = new ReportRenderer().Render(new RecoveryKitReport(
                Path.GetFileName(storePath), normalized,
                DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm zzz")),
            current.LicensedToDisplayName ?? current.DisplayName, sampleWatermark: sampleWatermark);

        // The temporary file sits beside the destination, so the final move is a rename within one
        // folder. The GUID name together with CreateNew means an existing file is never reused.
        var temporary = Path.Combine(
            Path.GetDirectoryName(destination)!,
            ".allavia-kit-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(pdf);
                // The bytes are flushed to disk before the file is read back and hashed.
                output.Flush(flushToDisk: true);
            }
            var expected = SHA256.HashData(pdf);
            // A mismatch throws IOException, and the destination is never touched.
            if (!expected.SequenceEqual(SHA256.HashData(File.ReadAllBytes(temporary))))
                throw new IOException("The saved recovery kit failed verification.");
            // overwrite replaces an existing file with the chosen name.
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            // Runs after both success and failure. A successful move leaves no temporary name
            // behind, so only a failed attempt has anything to delete.
            if (File.Exists(temporary)) File.Delete(temporary);
        }

        var opened = false;
        if (openForPrint)
        {
            // Only Win32Exception and InvalidOperationException from opening are absorbed. In that
            // case opened stays false, and the message tells the user to open the file manually.
            try
            {
                (open ?? OpenPdf)(destination);
                opened = true;
            }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception
                                              or InvalidOperationException)
            {
                // The PDF is already verified and saved. A missing default PDF
                // viewer must not obscure that result or prevent manual printing.
            }
        }

        return new
        {
            saved = true,
            opened,
            message = openForPrint
                ? opened
                    ? "Kit saved and opened. Use the PDF viewer's Print command. Printing has not been confirmed."
                    : "Kit saved. Windows could not open a PDF viewer; open the saved PDF to print."
                : "Private recovery kit saved. Complete the access screen to activate this key."
        };
    }

    /// <summary>
    /// Passes the path to the shell's "open" verb and returns without waiting. Any Process handle
    /// returned is disposed at once.
    /// </summary>
    private static void OpenPdf(string path)
    {
        using var process = System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true, Verb = "open" });
    }
}
