using System;
using System.Collections.Generic;

namespace AllaVia.Store;

/// <summary>Activation, correction, and certificate-number decisions.</summary>
public sealed record CertificateNumberingInput(string? ExpectedRevisionId, string Prefix,
    int PadWidth, string NextValue, string? Pattern = null);
/// <summary>
/// Record equality compares ExpectedRevisionIds by list reference, so resolutions holding identical
/// ids can still compare unequal.
/// </summary>
public sealed record CertificateSequenceResolution(
    IReadOnlyList<string> ExpectedRevisionIds, string Reason);
public sealed record CertificateDispositionEvent(string Kind, string Reason,
    string RequestedBy, string ApprovedBy, DateTimeOffset RecordedAtUtc);
public sealed record CertificateNumberPreview(string Number, string Value, string FollowingValue);
/// <summary>
/// Omitted optional members give an unretired version with a null Reason.
/// </summary>
public sealed record CertificateNumberingVersion(string RevisionId, string Prefix,
    int PadWidth, string NextValue, string RecordedBy,
    DateTimeOffset RecordedAtUtc, string Action, bool IsRetired = false,
    string? Reason = null, string? Pattern = null);
