namespace AllaVia.Sidecar;

/// <summary>Saved license-key status.</summary>
internal sealed record LicenseState(bool Valid, string Code, string Message, string? Company, Guid? LicenseId, string? IssuedOn, string? Fingerprint)
{
    /// <summary>Set by the license action when the open store is the Sample Shop.</summary>
    public bool IsSample { get; init; }
}
