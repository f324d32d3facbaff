/*
 * Holds the input for changing shop settings, looks up currency symbols and formats prices with
 * them, carries the current settings with their recorded history, and defines the stored row for
 * shop templates built from a gage revision.
 */
using System.Globalization;

namespace AllaVia.Store;

public sealed record ShopSettingsInput(Guid RequestId, string ExpectedRevisionId, string DisplayName,
    string? LegalName = null, string? CertificateStatement = null, string? FailureStatement = null,
    CertificateNumberingInput? CertificateNumbering = null, CertificateNumberingInput? GageNumbering = null,
    byte[]? LogoPng = null, bool RemoveLogo = false,
    CertificateSequenceResolution? CertificateResolution = null,
    string? ContactName = null, string? AddressLine1 = null, string? AddressLine2 = null,
    string? City = null, string? Region = null, string? PostalCode = null,
    string? Phone = null, string? Fax = null,
    string? TemperatureUnit = null, string? CurrencyCode = null);

public static class ShopCurrency
{
    public const string DefaultCode = "USD";

    /// <summary>
    /// Matching is exact and case-sensitive, so "usd" or any unlisted code throws rather than
    /// falling back to dollars.
    /// </summary>
    public static string Symbol(string code) => code switch
    {
        DefaultCode => "$", "CAD" => "CA$", "EUR" => "€",
        "GBP" => "£", "MXN" => "MX$", "AUD" => "A$",
        _ => throw new InvalidStoreCommandException("Choose a currency from the shop currency list.")
    };

    /// <summary>
    /// Symbol is only looked up for a non-null value, so a null price with an unknown code returns
    /// null without throwing; 12.5m in "EUR" gives "€12.50", and -3m in the default code gives
    /// "$-3.00".
    /// </summary>
    public static string? Format(decimal? value, string code) =>
        value is { } amount ? Symbol(code) + amount.ToString("0.00##########################",
            CultureInfo.InvariantCulture) : null;
}

public sealed record ShopSettingsVersion(ShopRevision Shop, string RecordedBy, DateTimeOffset RecordedAtUtc);

public sealed record ShopSettingsView(ShopRevision Current, IReadOnlyList<ShopSettingsVersion> History,
    CertificateNumberingView CertificateNumbering, CertificateNumberingView? GageNumbering = null);

[StoreTable("shop_template_revision")]
[StoreIntroducedIn(19)]
public sealed record ShopTemplateRevision : RegisterRow
{
    public required string Name { get; init; }
    public string? Description { get; init; }

    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string SourceGageRevisionId { get; init; }
    public bool IsRetired { get; init; }
}

/// <summary>See <see cref="ShopTemplateRevision"/> for persistent shape.</summary>
/// <param name="ExpectedRevisionId">Required — this register's CAS read fence, described once for both the store and UI layers.</param>
public sealed record ShopTemplateInput(
    Guid RequestId,
    string ExpectedRevisionId,
    string Name,
    string? Description,
    string SourceGageRevisionId,
    bool IsRetired = false);
