namespace AllaVia.Store;

/// <summary>Volatile certificate-disposition intent, without authority or source display name.</summary>
public sealed record CertificateDispositionProposal(
    Guid RequestId,
    string CertificateId,
    string Kind,
    string Reason,
    string? CalibrationRevisionId = null);
