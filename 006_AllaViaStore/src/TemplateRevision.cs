namespace AllaVia.Store;

/// <summary>
///     A tooling-software export template.
/// </summary>
/// <remarks>
///     Open prepopulation is a space rather than a line: a template need not name a
///     family of gages, and a gage of no recognised family takes its content by the
///     same mechanism. It is the owner, not the pick list, that records which
///     template is in use.
/// </remarks>
[StoreTable("template_revision")]
public sealed record TemplateRevision : RegisterRow
{
    /// <summary>The template's name.</summary>
    public required string Name { get; init; }

    /// <summary>
    ///     The pick-list item naming the family this template exports for, if it
    ///     names one.
    /// </summary>
    [StoreReference(typeof(PickListItemRevision), "revision_id")]
    public string? FamilyPickListItemRevisionId { get; init; }

    /// <summary>What the template covers.</summary>
    public string? Description { get; init; }

    /// <summary>
    ///     <see langword="true" /> once the template has been taken out of use.
    /// </summary>
    public bool IsRetired { get; init; }
}
