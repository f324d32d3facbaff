/*
 * Declares the private records that AppService keeps between steps: a draft transfer context, a
 * reminder e-mail review, a pending license candidate and a spreadsheet import review with its
 * attached files. They only hold values.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    private sealed partial record DraftTransferContext(
        string ShopId,
        string AccountId,
        string Namespace,
        string ShopName,
        string UserName,
        string SuggestedPath,
        bool CanBackUp);

    /// <summary>
    /// Stores the preview together with the revisions and configuration fingerprint it was built
    /// from, an expiry time, and whether it was prepared for sending.
    /// </summary>
    private sealed record ReminderReview(
        string Id,
        string Path,
        string AccountRevision,
        string PolicyRevision,
        string ConfigurationFingerprint,
        DueEmailSettings Settings,
        DueEmailPreview Preview,
        string DesignationRevision,
        DateTimeOffset Expires,
        bool ForSend);

    /// <summary>
    /// Generated record equality compares Bytes by reference, so two candidates with identical
    /// license content are not equal.
    /// </summary>
    private sealed record LicenseCandidate(
        byte[] Bytes,
        LicenseState License,
        string PreviousFingerprint,
        DateTimeOffset Expires);

    private sealed record SpreadsheetFile(int Row, string Path, string Hash, RecordFileInput File);

    /// <summary>
    /// Files has the same reference-based equality, so reviews listing equal files still compare
    /// unequal.
    /// </summary>
    private sealed record SpreadsheetReview(
        string Id,
        string Store,
        long Generation,
        string Source,
        SpreadsheetPreview Preview,
        IReadOnlyList<SpreadsheetFile> Files);
}
