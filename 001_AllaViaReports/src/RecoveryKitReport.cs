/*
 * Renders a private recovery-key sheet: the given key is checked and normalised to 64 hex
 * characters when Compose runs, then printed in eight dash-separated groups, followed by fixed
 * instructions for password resets, full access recovery and backup restores. Database name and
 * preparation time are printed as given.
 */
namespace AllaVia.Reports;

public sealed record RecoveryKitReport(string DatabaseName, string RecoveryKey,
    string PreparedAt) : IPrintableReport
{
    public string Title => "AllaVia company recovery kit";
    public void Compose(ReportDocumentBuilder document)
    {
        // Only dashes and outer whitespace are removed, so a key with inner spaces fails the check
        // below.
        string key = RecoveryKey.Replace("-", "").Trim().ToUpperInvariant();
        // The key is validated at render time, so an invalid key can still be held in the record
        // until Compose throws.
        if (key.Length != 64 || !key.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Invalid recovery key.");
        }
        document.AddTitle("Company recovery kit");
        document.AddParagraph("PRIVATE - anyone with this key and a copy of the database can recover administrative access.", true);
        document.AddParagraph("Database: " + DatabaseName, false);
        document.AddParagraph("Prepared: " + PreparedAt, false);
        document.AddParagraph("Recovery key", true);
        // Splits the 64 characters into eight blocks of 8, printed as XXXXXXXX-XXXXXXXX-… for
        // easier transcription.
        document.AddParagraph(string.Join("-", Enumerable.Range(0, 8).Select(i => key.Substring(i * 8, 8))), true);
        document.AddParagraph("Activation: this new key works only after the setup, recovery, or key-replacement screen confirms success. Saving or printing this sheet alone does not activate it.", true);
        document.AddParagraph("Keep this kit in a company-controlled password vault or secure physical location, outside this computer. Consider a second authorized custodian; a second Owner account is optional. Do not send it to support or attach it to a gage.", false);
        document.AddParagraph("Forgot an employee password?", true);
        document.AddParagraph("Ask an authorized company administrator to open Settings > Access & approvals, edit the employee account, and set a new password. No email or company recovery key is needed.", false);
        document.AddParagraph("Lost all administrator access?", true);
        document.AddParagraph("1. Open the correct shop database. At Sign in, choose Forgot password? > Use company recovery key.", false);
        document.AddParagraph("2. Enter this key. Choose the recovered administrator username and password. Keep the newly generated replacement kit before confirming recovery.", false);
        document.AddParagraph("3. AllaVia verifies a backup beside the database before changing access. Gages, calibrations, files and previous attribution are retained. A used key is replaced, and old sessions expire.", false);
        document.AddParagraph("4. After success, sign in and review company accounts. Disable departed staff as appropriate. If desired, choose No login for ordinary work. Recovery does not silently disable other people or remove protections.", false);
        document.AddParagraph("Replacing a computer or restoring an old backup?", true);
        document.AddParagraph("You need a complete database backup as well as its matching recovery kit. This sheet is not a data backup. An older database backup retains its older passwords and recovery key; keep clearly dated kits with the backups they belong to.", false);
        document.AddParagraph("If recovery was interrupted, try the new username and password first. If they work, use the new kit. If they do not, retry with the key that still matches the database.", false);
        document.AddParagraph("A serial or license number is not a recovery key. Without an authorized account or a matching recovery key, there is no automatic offline recovery. No internet or hosted email service is required.", false);
    }
}
