using System.Diagnostics.CodeAnalysis;

namespace AllaVia.Store;

/// <summary>
/// Common shape for register tables. Each row is a revision of an entity;
/// <see cref="SupersedesRevisionId"/> points at the revision it replaces.
/// </summary>
public abstract record RegisterRow
{
    /// <summary>Identifier of this revision.</summary>
    [StoreRequired]
    public required string RevisionId { get; init; }

    /// <summary>
    /// stable identity across this entity's revisions.
    /// </summary>
    [StoreRequired]
    public required string EntityId { get; init; }

    /// <summary>
    /// Human-facing identifier (e.g. part number).
    /// </summary>
    [StoreRequired]
    public required string ExternalKey { get; init; }

    /// <summary>
    /// The prior revision this one supersedes, or null
    /// for the first revision of the entity.
    /// </summary>
    public string? SupersedesRevisionId { get; init; }

    /// <summary>
    /// Copy constructor used by with-expressions. Derived copy constructors chain here, so every
    /// property added to this record must be copied or copies drop it.
    /// </summary>
    [SetsRequiredMembers]
    protected RegisterRow(RegisterRow original)
    {
        RevisionId = original.RevisionId;
        EntityId = original.EntityId;
        ExternalKey = original.ExternalKey;
        SupersedesRevisionId = original.SupersedesRevisionId;
    }

    /// <summary>
    /// Left for derived types; required members are then enforced through object initializers.
    /// </summary>
    protected RegisterRow()
    {
    }
}
