namespace AllaVia.Store;

public sealed record CertificateRenderInput(
    CalibrationEvidenceSnapshot Evidence,
    string CertificateNumber,
    DateTimeOffset IssuedAtUtc,
    string IssuedBy,
    string? ReplacesCertificateNumber = null,
    string? ReplacementReason = null);

public sealed record CertificateHistoryItem(
    string RevisionId,
    string CalibrationRevisionId,
    string CertificateNumber,
    string Filename,
    string PdfSha256,
    string IssuedBy,
    DateTimeOffset IssuedAtUtc,
    bool IsCurrentCalibrationRevision)
{
    /// <summary>
    /// Both disposition fields default separately, so setting one leaves the other at its issued
    /// default.
    /// </summary>
    public string Disposition { get; init; } = "Issued";
    public string DispositionVersion { get; init; } = "issued";
    public string? ReplacedByNumber { get; init; }
    public string? ReplacesNumber { get; init; }
    /// <summary>
    /// Defaults to empty, so readers need no null check unless null is assigned.
    /// </summary>
    public IReadOnlyList<CertificateDispositionEvent> Events { get; init; } = [];
}

public sealed record CertificateReview(
    string CalibrationRevisionId,
    string EvidenceSha256,
    string HumanGageId,
    DateOnly PerformedOn,
    string Performer,
    string ShopName,
    string Statement,
    string CannotIssue,
    IReadOnlyList<CertificateHistoryItem> History,
    string Outcome = "",
    string? FailureStatement = null);
