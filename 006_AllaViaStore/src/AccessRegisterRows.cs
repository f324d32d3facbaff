/*
 * Register rows of local access: one revision of a file account, one revision of the file's
 * access policy (mode and recovery-key digest), and the password rules stored with a policy
 * revision. StoreSchema creates the account and policy tables at version 8 and the password rules
 * table at version 9.
 */
namespace AllaVia.Store;

[StoreTable("access_account_revision")]
[StoreIntroducedIn(8)]
public sealed record AccessAccountRevision : RegisterRow
{
    public required string Username { get; init; }
    public required string DisplayName { get; init; }
    public required string Role { get; init; }
    public bool Disabled { get; init; }
    public required string PasswordDigest { get; init; }
}

[StoreTable("access_policy_revision")]
[StoreIntroducedIn(8)]
public sealed record AccessPolicyRevision : RegisterRow
{
    public required string Mode { get; init; }
    public required string RecoveryDigest { get; init; }
}

[StoreTable("access_password_rules")]
[StoreIntroducedIn(9)]
public sealed record AccessPasswordRules : RegisterRow
{
    [StoreReference(typeof(AccessPolicyRevision), "revision_id")]
    public required string PolicyRevisionId { get; init; }
    public int MinimumLength { get; init; }
    public bool RequireLettersAndNumbers { get; init; }
}
