using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// IsOwner and CanAdministerUsers are optional; null means no value was supplied.
/// </summary>
public sealed record AccessAccountInput(
    string EntityId,
    string ExpectedRevisionId,
    string Username,
    string DisplayName,
    string Role,
    bool Disabled,
    string Password,
    bool? IsOwner = null,
    bool? CanAdministerUsers = null);
