/*
 * Value-equal record tying a workspace and a prior database path to a bundle.
 */
namespace AllaVia.Sidecar;

internal sealed record SampleOwnership(
    int Version,
    Guid WorkspaceId,
    string PriorDatabasePath,
    SampleBundle Bundle,
    string? ImportedShopIdentity = null);
