using AllaVia.Store;

namespace AllaVia.Due;

internal static class SnapshotCurrent
{
    /// <summary>
    /// A row is current when no row names it as superseded; input order is kept.
    /// </summary>
    internal static IReadOnlyList<T> Rows<T>(IReadOnlyList<T> history)
        where T : RegisterRow
    {
        var supersededRevisionIds = history
            .Where(row => row.SupersedesRevisionId is not null)
            .Select(row => row.SupersedesRevisionId)
            .ToHashSet(StringComparer.Ordinal);
        return history.Where(row => !supersededRevisionIds.Contains(row.RevisionId)).ToArray();
    }
}
