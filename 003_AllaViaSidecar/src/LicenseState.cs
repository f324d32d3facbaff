namespace AllaVia.Sidecar;

/// <summary>Saved license-key status.</summary>
internal sealed record LicenseState(bool Valid, string Code, string Message, string? Company, Guid? LicenseId, string? IssuedOn, string? Fingerprint);
