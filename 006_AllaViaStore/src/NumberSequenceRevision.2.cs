using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace AllaVia.Store;

/// <summary>
/// A named counter the shop allows to issue identifiers.
/// </summary>
[StoreTable("number_sequence_revision")]
public sealed record NumberSequenceRevision : RegisterRow
{
    /// <summary>
    /// The shop revision this sequence belongs to.
    /// </summary>
    [StoreReference(typeof(ShopRevision), "revision_id")]
    public required string ShopRevisionId { get; init; }

    /// <summary>
    /// Label for what this sequence issues.
    /// </summary>
    public required string Purpose { get; init; }

    /// <summary>
    /// Literal text prepended to the counter value when a number is issued.
    /// </summary>
    public required string Prefix { get; init; }

    /// <summary>
    /// Value the next issuance will assign.
    /// </summary>
    public long NextValue { get; init; }

    /// <summary>
    /// Minimum width the counter is zero-padded to when rendered into a number.
    /// </summary>
    public int PadWidth { get; init; }

    /// <summary>
    /// True when gaps in the issued numbers are acceptable.
    /// </summary>
    public bool GapsAllowed { get; init; }

    /// <summary>
    /// True when the sequence is retired. Null on revisions
    /// written before migration 21.
    /// </summary>
    [StoreIntroducedIn(21)]
    public bool? IsRetired { get; init; }

    /// <summary>
    /// Copy constructor behind with-expressions. A property missing here resets to default in every
    /// copy, so dropping NextValue would lose the counter position.
    /// </summary>
    [SetsRequiredMembers]
    private NumberSequenceRevision(NumberSequenceRevision original) : base(original)
    {
        ShopRevisionId = original.ShopRevisionId;
        Purpose = original.Purpose;
        Prefix = original.Prefix;
        NextValue = original.NextValue;
        PadWidth = original.PadWidth;
        GapsAllowed = original.GapsAllowed;
        // Copied as-is, so revisions derived from pre-migration rows keep null until set.
        IsRetired = original.IsRetired;
    }

    /// <summary>
    /// Explicit because the copy constructor removes the implicit parameterless one that object
    /// initializers need.
    /// </summary>
    public NumberSequenceRevision()
    {
    }

    public override string ToString()
    {
        StringBuilder builder = new();
        builder.Append("NumberSequenceRevision");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Written by hand, so new properties show in ToString only if appended here.
    /// </summary>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // Base register fields come first, then a separator only when they printed.
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        builder.Append("ShopRevisionId = ");
        builder.Append((object?)ShopRevisionId);
        builder.Append(", Purpose = ");
        builder.Append((object?)Purpose);
        builder.Append(", Prefix = ");
        builder.Append((object?)Prefix);
        builder.Append(", NextValue = ");
        builder.Append(NextValue.ToString());
        builder.Append(", PadWidth = ");
        builder.Append(PadWidth.ToString());
        builder.Append(", GapsAllowed = ");
        builder.Append(GapsAllowed.ToString());
        builder.Append(", IsRetired = ");
        // Null prints as nothing, which tells pre-migration rows apart from false.
        builder.Append(IsRetired.ToString());
        return true;
    }
}
