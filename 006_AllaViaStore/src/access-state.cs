using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// One row per sign-in attempt, holding a subject hash and the outcome; this record adds no
/// password or username field.
/// </summary>
[StoreTable("access_attempt")]
[StoreIntroducedIn(8)]
public sealed record AccessAttempt : RegisterRow
{
    /// <summary>
    /// Required, so every attempt row must be built with a subject hash.
    /// </summary>
    public required string SubjectHash { get; init; }
    /// <summary>
    /// Not required: if left unset it stays default(DateTimeOffset), the minimum value, so writers
    /// must set it explicitly.
    /// </summary>
    public DateTimeOffset AttemptedAtUtc { get; init; }
    /// <summary>
    /// Defaults to false when unset, so a row that omits it reads as a failed attempt.
    /// </summary>
    public bool Succeeded { get; init; }
}

/// <summary>A file account without its password verifier.</summary>
/// <param name="EntityId">The account identity.</param>
/// <param name="RevisionId">The current account revision.</param>
/// <param name="Username">The account name.</param>
/// <param name="DisplayName">The shown name.</param>
/// <param name="Role">The file role.</param>
/// <param name="Disabled">Whether sign-in is disabled.</param>
/// <param name="IsOwner">Whether this account is the file's live opening account.</param>
/// <param name="CanAdministerUsers">Whether this user has owner or admin authority.</param>
public sealed record AccessAccountView(
    string EntityId, string RevisionId, string Username, string DisplayName,
    string Role, bool Disabled, bool IsOwner = false, bool CanAdministerUsers = false);

/// <summary>A file's current sign-in state without password verifiers.</summary>
/// <param name="Mode">The state mode.</param>
/// <param name="PolicyRevision">The current policy revision.</param>
/// <param name="Configured">Whether a gate is configured.</param>
/// <param name="Accounts">The accounts.</param>
/// <param name="PasswordRules">The effective password rules.</param>
/// <param name="BusinessRules">The effective business-rule policies.</param>
public sealed record AccessStateView(
    string Mode, string PolicyRevision, bool Configured,
    IReadOnlyList<AccessAccountView> Accounts,
    PasswordRules PasswordRules, BusinessRules BusinessRules);

/// <summary>Account name and password.</summary>
public sealed record AccessCredentials(string Username, string Password);

/// <summary>The GUI setup request.</summary>
/// <param name="Username">The opening account.</param>
/// <param name="DisplayName">The name shown in history.</param>
/// <param name="Password">The opening account password, or null for open.</param>
/// <param name="Mode">open, password, or code.</param>
/// <param name="RecoveryCode">The generated code for password setup.</param>
/// <param name="PasswordRules">The password rules.</param>
/// <param name="BusinessRules">How existing records may change afterward.</param>
public sealed record AccessSetupInput(
    string Username, string DisplayName, string? Password, string Mode,
    string? RecoveryCode, PasswordRules? PasswordRules = null,
    BusinessRules? BusinessRules = null);
