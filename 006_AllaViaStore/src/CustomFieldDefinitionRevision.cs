namespace AllaVia.Store;

/// <summary>
/// An admin-defined extra field on one managed type.
/// </summary>
[StoreTable("custom_field_definition_revision")]
public sealed record CustomFieldDefinitionRevision : RegisterRow
{
    public required string TargetEntityType { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Stored as an integer, so renumbering CustomFieldType members would change what existing rows
    /// mean.
    /// </summary>
    [StoreAsInteger]
    public CustomFieldType FieldType { get; init; }

    public string? Unit { get; init; }

    public bool IsRequired { get; init; }

    public bool IsRetired { get; init; }
}
