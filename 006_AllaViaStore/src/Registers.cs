using System.Buffers.Binary;
using System.Security.Cryptography;

namespace AllaVia.Store;

/// <summary>
/// At most one authority row per account revision.
/// </summary>
[StoreTable("access_account_authority", UniqueColumns = ["account_revision_id"]),
 StoreIntroducedIn(10)]
public sealed record AccessAccountAuthority : RegisterRow
{
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public required string AccountRevisionId { get; init; }
    public bool IsOwner { get; init; }
    public bool CanAdministerUsers { get; init; }
}

/// <summary>
/// At most one rules row per policy revision. The Administration value is checked only when
/// resolved through BusinessRules.
/// </summary>
[StoreTable("access_business_rules", UniqueColumns = ["policy_revision_id"]),
 StoreIntroducedIn(10)]
public sealed record AccessBusinessRules : RegisterRow
{
    [StoreReference(typeof(AccessPolicyRevision), "revision_id")]
    public required string PolicyRevisionId { get; init; }
    public required string Administration { get; init; }
}

/// <summary>Store-contained behavior choices resolved from the given policy revision.</summary>
public sealed record BusinessRules(string Administration = "managers")
{
    internal void Validate()
    {
        if (Administration is not ("managers" or "owners" or "open"))
            throw new InvalidStoreCommandException("Choose Managers, Owners and delegated administrators, or Open administration.");
    }

    internal static BusinessRules Resolve(AccessPolicyRevision? policy, IEnumerable<AccessBusinessRules> rows)
    {
        // With no policy or no matching row, the mode is "managers". An unknown stored value
        // throws in Validate, and two matching rows throw in SingleOrDefault.
        var rules = new BusinessRules(rows
            .SingleOrDefault(r => r.PolicyRevisionId == policy?.RevisionId)?.Administration ?? "managers");
        rules.Validate();
        return rules;
    }

    // Open lets anyone but viewers and disabled accounts administer; in ''accounts'' mode a signed-in
    // account is still required.
    public bool CanAdminister(AccessAccountView? account, string accessMode) => Administration switch {
        "owners" => account is not null && !account.Disabled && (account.IsOwner || account.CanAdministerUsers),
        "open" => (account is null || !account.Disabled) && account?.Role != "Viewer"
            && (accessMode != "accounts" || account is not null),
        "managers" => account is { Disabled: false, Role: "Manager" },
        _ => false
    };
}

public sealed record BusinessLicense(Guid LicenseId, string Company, DateOnly IssuedOn);
