using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Password rules administered inside an access policy.</summary>
public sealed record PasswordRules(int MinimumLength = 5, bool RequireLettersAndNumbers = false)
{
    internal static PasswordRules Resolve(
        AccessPolicyRevision? policy,
        IEnumerable<AccessPasswordRules> rows)
    {
        // Throws when several rows match; with no policy, only rows whose revision id is null
        // match.
        AccessPasswordRules? stored = rows.SingleOrDefault(
            r => r.PolicyRevisionId == policy?.RevisionId);
        // Without a stored row the minimum is 5 with no policy and 15 under one.
        PasswordRules rules = stored is null
            ? new(MinimumLength: policy is null ? 5 : 15)
            : new(stored.MinimumLength, stored.RequireLettersAndNumbers);
        // Stored lengths are checked too, so an out-of-range stored row throws here.
        rules.Validate();
        return rules;
    }

    internal void Validate()
    {
        if (MinimumLength is < 1 or > 256)
        {
            throw new InvalidStoreCommandException(
                "Choose a minimum password length from 1 to 256. For everyday work without a password, choose No login.");
        }
    }
}
