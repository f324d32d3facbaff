using System.Diagnostics.CodeAnalysis;

namespace AllaVia.Store;

/// <summary>Immutable met-with-exception, revision, or void disposition of one certificate.</summary>
[StoreTable("certificate_disposition", UniqueColumns = ["replacement_certificate_id"]), StoreIntroducedIn(23)]
public sealed record CertificateDisposition : RegisterRow
{
    /// <summary>Gets the certificate whose issuance outcome is changed.</summary>
    [StoreReference(typeof(IssuedCalibrationCertificate), "revision_id")]
    public required string CertificateId { get; init; }

    /// <summary>Gets Exception, Revision, or Void.</summary>
    public required string Kind { get; init; }

    /// <summary>Gets the superseding certificate for Revision, otherwise null.</summary>
    [StoreReference(typeof(IssuedCalibrationCertificate), "revision_id")]
    public string? ReplacementCertificateId { get; init; }

    /// <summary>Gets the required normalized reason.</summary>
    public required string Reason { get; init; }

    /// <summary>Gets the exact semantic request hash.</summary>
    public required string RequestHash { get; init; }

    /// <summary>Gets the durable immutable decision snapshot.</summary>
    public required string SnapshotJson { get; init; }

    /// <summary>Gets the requester display identity.</summary>
    public required string RequestedBy { get; init; }

    /// <summary>Gets the requester Windows SID.</summary>
    public required string RequesterWindowsSid { get; init; }

    /// <summary>Gets the requester account revision for Revision and Void, otherwise null.</summary>
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RequesterAccountRevisionId { get; init; }

    /// <summary>Gets the distinct manager account revision when supplied.</summary>
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? ManagerAccountRevisionId { get; init; }

    /// <summary>Gets the distinct manager display name when supplied.</summary>
    public string? ManagerName { get; init; }

    /// <summary>Gets the distinct manager Windows SID when supplied.</summary>
    public string? ManagerWindowsSid { get; init; }

    /// <summary>Gets the UTC recording instant.</summary>
    public DateTimeOffset RecordedAtUtc { get; init; }

    /// <summary>Used by readers that fill the stored columns one by one.</summary>
    [SetsRequiredMembers]
    public CertificateDisposition()
    {
    }
}
