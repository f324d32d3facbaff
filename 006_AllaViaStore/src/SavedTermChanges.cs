using System.Runtime.InteropServices;

namespace AllaVia.Store;

public sealed record ChangeSavedTermInput(string RequestId, string Operation, string Category,
    string TargetType, string RevisionId, string? DisplayName = null, string? KeepRevisionId = null);

[StoreTable("saved_term_change")]
[StoreIntroducedIn(25)]
public sealed record SavedTermChange : RegisterRow
{
    public required string Operation { get; init; }
    public required string RequestHash { get; init; }
    [StoreReference(typeof(PersonRevision), "revision_id")] public string? FromPersonRevisionId { get; init; }
    [StoreReference(typeof(PersonRevision), "revision_id")] public string? ToPersonRevisionId { get; init; }
    [StoreReference(typeof(OrganizationRevision), "revision_id")] public string? FromOrganizationRevisionId { get; init; }
    [StoreReference(typeof(OrganizationRevision), "revision_id")] public string? ToOrganizationRevisionId { get; init; }
    [StoreReference(typeof(PlaceRevision), "revision_id")] public string? FromPlaceRevisionId { get; init; }
    [StoreReference(typeof(PlaceRevision), "revision_id")] public string? ToPlaceRevisionId { get; init; }

    /// <summary>
    /// Types without these columns get (null, null), so their changes are skipped below.
    /// </summary>
    internal (string? From, string? To) References(Type type) =>
        type == typeof(PersonRevision) ? (FromPersonRevisionId, ToPersonRevisionId)
        : type == typeof(OrganizationRevision) ? (FromOrganizationRevisionId, ToOrganizationRevisionId)
        : type == typeof(PlaceRevision) ? (FromPlaceRevisionId, ToPlaceRevisionId) : (null, null);
}

public static class SavedTermNames
{
    public static Dictionary<string, T> Current<T>(IReadOnlyList<T> rows,
        IReadOnlyList<SavedTermChange> changes) where T : RegisterRow
    {
        var revisions = rows.ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // When no change touches this type, every revision resolves to itself.
        if (!changes.Any(change => change.References(typeof(T)).From is not null)) { return revisions; }
        var superseded = rows.Select(row => row.SupersedesRevisionId)
            .OfType<string>().ToHashSet(StringComparer.Ordinal);
        // A head is a revision that no row supersedes; each changed entity must have exactly one.
        var heads = rows.Where(row => !superseded.Contains(row.RevisionId)).ToLookup(row => row.EntityId, StringComparer.Ordinal);
        // Throws on zero heads as well as on several.
        T exactly(string entity) => heads[entity].Count() == 1 ? heads[entity].Single()
            : throw new InvalidDataException("A changed saved name has more than one current version.");
        var links = new Dictionary<string, string>(StringComparer.Ordinal);
        var edited = new HashSet<string>(StringComparer.Ordinal);
        foreach (var change in changes)
        {
            var ids = change.References(typeof(T));
            if (ids.From is null || ids.To is null) { continue; }
            if (change.Operation is not ("edit" or "merge")) { throw new InvalidDataException("Unknown saved-name operation."); }
            // A revision missing from rows throws KeyNotFoundException here.
            var before = revisions[ids.From];
            var after = revisions[ids.To];
            // An edit must stay within one entity, and a merge must join two different ones.
            if ((change.Operation == "edit") != (before.EntityId == after.EntityId))
            { throw new InvalidDataException("A saved-name change has inconsistent identities."); }
            if (change.Operation == "edit" && after.SupersedesRevisionId != before.RevisionId)
            { throw new InvalidDataException("A name edit does not link consecutive revisions."); }
            // A merge needs both revisions active, the source entity's current version already
            // inactive, and the same group on both sides.
            if (change.Operation == "merge" && (!Active(before) || !Active(after) ||
                Active(exactly(before.EntityId)) || Group(before) != Group(after)))
            { throw new InvalidDataException("A name merge has inconsistent active entries or types."); }
            if (change.Operation == "edit") { edited.Add(before.EntityId); }
            else if (change.Operation == "merge") { links.Add(before.EntityId, after.EntityId); }
        }
        // Each revision follows the merge links. An unmerged, unedited entity keeps its own row;
        // otherwise the final entity's current version is used. E.g. with A merged into B, every A
        // revision maps to B's head.
        var result = rows.ToDictionary(row => row.RevisionId, row =>
        {
            var entity = row.EntityId;
            var path = new HashSet<string>(StringComparer.Ordinal);
            while (links.TryGetValue(entity, out var target))
            {
                // Reaching the same entity twice means the links loop.
                if (!path.Add(entity)) { throw new InvalidDataException("Saved names contain a merge cycle."); }
                entity = target;
            }
            return entity == row.EntityId && !edited.Contains(entity) ? row : exactly(entity);
        }, StringComparer.Ordinal);
        // Parents are looked up through the resolved map, so merges can form a parent loop; each
        // changed place is walked up to its root.
        if (typeof(T) == typeof(PlaceRevision))
        {
            foreach (var change in changes)
            {
                if (change.FromPlaceRevisionId is not { } root) { continue; }
                // The cast goes through object because T is only known as a RegisterRow.
                var place = (PlaceRevision)(object)result[root];
                var seen = new HashSet<string>(StringComparer.Ordinal);
                while (true)
                {
                    if (!seen.Add(place.EntityId)) { throw new InvalidDataException("A changed place has circular parent locations."); }
                    if (place.ParentPlaceRevisionId is not { } parent) { break; }
                    place = (PlaceRevision)(object)result[parent];
                }
            }
        }
        return result;
    }

    internal static string Label(RegisterRow row) => row switch
    {
        PersonRevision value => value.DisplayName,
        OrganizationRevision value => value.DisplayName,
        PlaceRevision value => value.DisplayName,
        _ => throw new InvalidStoreCommandException("Only people, companies and places support Edit and Merge."),
    };

    internal static bool Active(RegisterRow row) => row switch
    {
        PersonRevision value => value.IsActive,
        OrganizationRevision value => value.IsActive,
        PlaceRevision value => value.IsActive,
        _ => false,
    };

    /// <summary>
    /// Kinds are uppercased, so merges compare them without regard to case; other row types get an
    /// empty group.
    /// </summary>
    internal static string Group(RegisterRow row) => row switch
    {
        PersonRevision => "person",
        OrganizationRevision value => "organization:" + value.Kind.ToUpperInvariant(),
        PlaceRevision value => "place:" + value.Kind.ToUpperInvariant(),
        _ => "",
    };
}
