using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace AllaVia.Store;

/// <summary>
/// The shop's operating-body row. Every column is a snapshot of shop
/// identity at the point the revision was inserted into the register.
/// </summary>
[StoreTable("shop_revision")]
public sealed record ShopRevision : RegisterRow
{
    /// <summary>
    /// Shop name as printed on certificates and the user interface.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// Optional legal-entity name when it differs from the display name.
    /// </summary>
    public string? LegalName { get; init; }

    /// <summary>
    /// Timezone identifier (e.g. America/Chicago).
    /// </summary>
    public required string TimeZoneId { get; init; }

    /// <summary>
    /// Optional logo, referenced by its content hash.
    /// </summary>
    [StoreReference(typeof(AttachmentContent), "content_sha256")]
    public string? LogoContentSha256 { get; init; }

    /// <summary>
    /// Prose that replaces the default conformity statement on the certificate.
    /// </summary>
    public string? CertificateStatement { get; init; }

    /// <summary>
    /// Optional failure statement printed on certificates.
    /// </summary>
    public string? FailureStatement { get; init; }

    /// <summary>
    /// Customer name printed on every certificate ("issued to ...").
    /// </summary>
    public string? LicensedToDisplayName { get; init; }

    /// <summary>
    /// Upcoming-maintenance window in days; null when never set.
    /// </summary>
    public int? DueListHorizonDays { get; init; }

    /// <summary>
    /// True when past-due items are included in the due list.
    /// </summary>
    public bool IncludePastDue { get; init; }

    /// <summary>
    /// Same layout as the synthesized record ToString, built from PrintMembers.
    /// </summary>
    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("ShopRevision");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Written by hand in place of the synthesized version, so a new property appears in ToString
    /// only if added here. Returns true so ToString adds the closing space.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Base members come first; the comma is written only if the base printed any.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("DisplayName = ");
        builder.Append((object?)DisplayName);
        builder.Append(", LegalName = ");
        builder.Append((object?)LegalName);
        builder.Append(", TimeZoneId = ");
        builder.Append((object?)TimeZoneId);
        builder.Append(", LogoContentSha256 = ");
        builder.Append((object?)LogoContentSha256);
        builder.Append(", CertificateStatement = ");
        builder.Append((object?)CertificateStatement);
        builder.Append(", FailureStatement = ");
        builder.Append((object?)FailureStatement);
        builder.Append(", LicensedToDisplayName = ");
        builder.Append((object?)LicensedToDisplayName);
        builder.Append(", DueListHorizonDays = ");
        // A null horizon prints as nothing after the equals sign.
        builder.Append(DueListHorizonDays.ToString());
        builder.Append(", IncludePastDue = ");
        builder.Append(IncludePastDue.ToString());
        return true;
    }

    /// <summary>
    /// Copy constructor behind with-expressions. Each new property must be copied here, or every
    /// copy silently resets it to its default.
    /// </summary>
    [SetsRequiredMembers]
    private ShopRevision(ShopRevision original) : base(original)
    {
        DisplayName = original.DisplayName;
        LegalName = original.LegalName;
        TimeZoneId = original.TimeZoneId;
        LogoContentSha256 = original.LogoContentSha256;
        CertificateStatement = original.CertificateStatement;
        FailureStatement = original.FailureStatement;
        LicensedToDisplayName = original.LicensedToDisplayName;
        DueListHorizonDays = original.DueListHorizonDays;
        IncludePastDue = original.IncludePastDue;
    }

    /// <summary>
    /// Explicit because declaring any constructor removes the implicit parameterless one that
    /// object initializers need.
    /// </summary>
    public ShopRevision()
    {
    }
}
