/*
 * One issued calibration certificate: the calibration revision and number record it belongs to,
 * the retained PDF by content hash, the frozen evidence and who issued it. The table comes at
 * schema version 16; version 23 rebuilds it with the replacement columns.
 */
using System.Diagnostics.CodeAnalysis;

namespace AllaVia.Store;

[StoreTable("issued_calibration_certificate")]
[StoreIntroducedIn(16)]
public sealed record IssuedCalibrationCertificate : RegisterRow
{
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    [StoreReference(typeof(CertificateNumberRecord), "revision_id")]
    public required string CertificateNumberRevisionId { get; init; }

    public required string CertificateNumber { get; init; }
    public required string Filename { get; init; }

    [StoreReference(typeof(AttachmentContent), "content_sha256")]
    public required string PdfSha256 { get; init; }

    public required string EvidenceJson { get; init; }
    public required string EvidenceSha256 { get; init; }
    public required string IssuedBy { get; init; }
    public required string IssuerWindowsSid { get; init; }

    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? IssuerAccountRevisionId { get; init; }

    public DateTimeOffset IssuedAtUtc { get; init; }
    public required string RendererVersion { get; init; }

    [StoreIntroducedIn(23)]
    [StoreReference(typeof(IssuedCalibrationCertificate), "revision_id")]
    public string? ReplacesCertificateId { get; init; }

    [StoreIntroducedIn(23)]
    public string? ReplacementReason { get; init; }

    /// <summary>Used by readers that fill the stored columns one by one.</summary>
    [SetsRequiredMembers]
    public IssuedCalibrationCertificate()
    {
    }
}
