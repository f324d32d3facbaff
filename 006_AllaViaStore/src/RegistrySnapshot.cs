/*
 * The people, organizations and places of a register, each keyed by revision id.
 * StoreReader.SnapshotVersion looks one of them up by its type and revision id.
 */
namespace AllaVia.Store;

/// <summary>The people, organizations and places of a register, each keyed by revision id.</summary>
internal struct RegistrySnapshot
{
    internal Dictionary<string, PersonRevision> people;
    internal Dictionary<string, OrganizationRevision> organizations;
    internal Dictionary<string, PlaceRevision> places;
}
