using System.Linq;

namespace AllaVia.Reports;

/// <summary>Self-contained administrator recovery sheet; must never inspect the open database.</summary>
public sealed record RecoveryKitReport(string DatabaseName, string RecoveryKey, string PreparedAt) : IPrintableReport
{
    public string Title => "AllaVia | Company recovery kit";

    public void Compose(ReportDocumentBuilder document)
    {
        // Dashes, outer whitespace and letter case are ignored, so the key is accepted whether
        // typed grouped or as one run. Spaces inside the key are not removed and make it fail the
        // length check.
        string key = RecoveryKey.Replace("-", "", StringComparison.Ordinal).Trim().ToUpperInvariant();
        // The key must be exactly 64 hex digits. The check runs before anything is added to the
        // document, so an invalid key leaves no partial sheet.
        if (key.Length != 64 || !key.All(Uri.IsHexDigit))
            throw new ArgumentException("Invalid recovery key.");

        document.AddTitle("Company recovery kit");
        document.AddParagraph("PRIVATE - anyone with this key and a copy of the database can recover administrative access.", bold: true);
        document.AddParagraph($"Database: {DatabaseName}");
        document.AddParagraph($"Prepared: {PreparedAt}");
        document.AddParagraph("Recovery key", bold: true);
        // Prints the key as eight dash-separated groups of eight characters, 71 characters in all.
        // Substring relies on the exact length of 64 checked above.
        document.AddParagraph(string.Join("-", Enumerable.Range(0, 8).Select(i => key.Substring(i * 8, 8))), bold: true);
        document.AddParagraph("Activation: this new key works only after the setup, recovery, or key-replacement screen confirms success. Saving or printing this sheet alone does not activate it.", bold: true);
        document.AddParagraph("Keep this kit in a company-controlled password vault or secure physical location, outside this computer. Consider a second authorized custodian; a second Owner account is optional. Do not send it to support or attach it to a gage.");
        document.AddParagraph("Forgot an employee password?", bold: true);
        document.AddParagraph("Ask an authorized company administrator to open Settings > Access & approvals, edit the employee account, and set a new password. No email or company recovery key is needed.");
        document.AddParagraph("Lost all administrator access?", bold: true);
        document.AddParagraph("1. Open the correct shop database. At Sign in, choose Forgot password? > Use company recovery key.");
        document.AddParagraph("2. Enter this key. Choose the recovered administrator username and password. Keep the newly generated replacement kit before confirming recovery.");
        document.AddParagraph("3. AllaVia verifies a backup beside the database before changing access. Gages, calibrations, files and previous attribution are retained. A used key is replaced, and old sessions expire.");
        document.AddParagraph("4. After success, sign in and review company accounts. Disable departed staff as appropriate. If desired, choose No login for ordinary work. Recovery does not silently disable other people or remove protections.");
        document.AddParagraph("Replacing a computer or restoring an old backup?", bold: true);
        document.AddParagraph("You need a complete database backup as well as its matching recovery kit. This sheet is not a data backup. An older database backup retains its older passwords and recovery key; keep clearly dated kits with the backups they belong to.");
        document.AddParagraph("If recovery was interrupted, try the new username and password first. If they work, use the new kit. If they do not, retry with the key that still matches the database.");
        document.AddParagraph("A serial or license number is not a recovery key. Without an authorized account or a matching private key, there is no automatic offline recovery. No internet or hosted email service is required.");
    }
}
