namespace AllaVia.Store;

/// <summary>Exact certificate-disposition review awaiting confirmation.</summary>
public sealed record CertificateDispositionReview(
    CertificateDispositionProposal Proposal,
    string CertificateNumber,
    string CurrentDisposition,
    bool RequiresManager,
    string ReviewHash,
    string SnapshotJson);
