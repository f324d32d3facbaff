namespace AllaVia.Store;

/// <summary>The settings revision's editable fields, never the identity fields — <see cref="RegisterRow.RevisionId"/>, <see cref="ShopRevision.StoreIdentifier"/>, <see cref="RegisterRow"/>'s audit columns. <see cref="RequestId"/> identifies the save request (<see cref="ShopRegister.SaveShopSettingsAsync"/>).
/// <para>Both numbering schemes are saved together: <see cref="CertificateNumbering"/>/<see cref="GageNumbering"/> are the positional format (<see cref="CertificateNumberingInput"/>), and <see cref="CertificateResolution"/> is shared by both.</para></summary>
/// <param name="ExpectedRevisionId">Required — this register's CAS
/// read fence, described once for both the store and UI layers.</param>
public sealed record ShopSettingsInput(
    Guid RequestId,
    string ExpectedRevisionId,
    string DisplayName,
    string? LegalName = null,
    string? CertificateStatement = null,
    string? FailureStatement = null,
    CertificateNumberingInput? CertificateNumbering = null,
    CertificateNumberingInput? GageNumbering = null,
    byte[]? LogoPng = null,
    bool RemoveLogo = false,
    CertificateSequenceResolution? CertificateResolution = null);

/// <summary>One revision of the shop settings, including who recorded it and when.</summary>
public sealed record ShopSettingsVersion(ShopRevision Shop, string RecordedBy, DateTimeOffset RecordedAtUtc);

/// <summary>
/// Read-side counterpart of ShopSettingsInput: the revision in force, each recorded version with
/// who saved it and when, and the certificate numbering view. GageNumbering defaults to null, so
/// callers must handle a view without a gage numbering scheme even though both schemes are saved
/// together.
/// </summary>
public sealed record ShopSettingsView(
    ShopRevision Current,
    IReadOnlyList<ShopSettingsVersion> History,
    CertificateNumberingView CertificateNumbering,
    CertificateNumberingView? GageNumbering = null);
