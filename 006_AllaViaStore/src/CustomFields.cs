namespace AllaVia.Store;

using System;

/// <summary>
/// One allowed item revision for a select or list custom field.
/// </summary>
[StoreTable("custom_field_allowed_item")]
public sealed record CustomFieldAllowedItem : RegisterRow
{
    /// <summary>
    /// DefinitionRevisionId property.
    /// </summary>
    [StoreReference(typeof(CustomFieldDefinitionRevision), "revision_id")]
    public required string DefinitionRevisionId { get; init; }

    /// <summary>
    /// StableItemId property.
    /// </summary>
    public required string StableItemId { get; init; }

    /// <summary>
    /// DisplayName property.
    /// </summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// DisplayOrder property.
    /// </summary>
    public int DisplayOrder { get; init; }

    /// <summary>
    /// IsRetired property.
    /// </summary>
    public bool IsRetired { get; init; }
}

/// <summary>
/// A typed value in a target entity revision.
/// </summary>
[StoreTable("custom_field_value")]
public sealed record CustomFieldValue : RegisterRow
{
    /// <summary>
    /// DefinitionRevisionId property.
    /// </summary>
    [StoreReference(typeof(CustomFieldDefinitionRevision), "revision_id")]
    public required string DefinitionRevisionId { get; init; }

    /// <summary>
    /// TargetRevisionId property.
    /// </summary>
    public required string TargetRevisionId { get; init; }

    /// <summary>
    /// ValueType property.
    /// </summary>
    [StoreAsInteger]
    public CustomFieldType ValueType { get; init; }

    /// <summary>
    /// TextValue property.
    /// </summary>
    public string? TextValue { get; init; }

    /// <summary>
    /// NumberValue property.
    /// </summary>
    public decimal? NumberValue { get; init; }

    /// <summary>
    /// DateValue property.
    /// </summary>
    public DateOnly? DateValue { get; init; }

    /// <summary>
    /// ListItemRevisionId property.
    /// </summary>
    [StoreReference(typeof(CustomFieldAllowedItem), "revision_id")]
    public string? ListItemRevisionId { get; init; }

    /// <summary>
    /// BooleanValue property.
    /// </summary>
    public bool? BooleanValue { get; init; }
}
