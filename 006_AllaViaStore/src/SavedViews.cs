namespace AllaVia.Store;

using System;

/// <summary>
/// A saved view revision definition.
/// </summary>
[StoreTable("saved_view_revision")]
public sealed record SavedViewRevision : RegisterRow
{
    /// <summary>
    /// Name property.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// TargetEntityType property.
    /// </summary>
    public required string TargetEntityType { get; init; }

    /// <summary>
    /// IsRetired property.
    /// </summary>
    public bool IsRetired { get; init; }
}

/// <summary>
/// A significant view column.
/// </summary>
[StoreTable("saved_view_column")]
public sealed record SavedViewColumn : RegisterRow
{
    /// <summary>
    /// SavedViewRevisionId property.
    /// </summary>
    [StoreReference(typeof(SavedViewRevision), "revision_id")]
    public required string SavedViewRevisionId { get; init; }

    /// <summary>
    /// FieldName property.
    /// </summary>
    public required string FieldName { get; init; }

    /// <summary>
    /// DisplayOrder property.
    /// </summary>
    public int DisplayOrder { get; init; }

    /// <summary>
    /// Heading property.
    /// </summary>
    public string? Heading { get; init; }
}

/// <summary>
/// A significant view filter.
/// </summary>
[StoreTable("saved_view_filter")]
public sealed record SavedViewFilter : RegisterRow
{
    /// <summary>
    /// SavedViewRevisionId property.
    /// </summary>
    [StoreReference(typeof(SavedViewRevision), "revision_id")]
    public required string SavedViewRevisionId { get; init; }

    /// <summary>
    /// FieldName property.
    /// </summary>
    public required string FieldName { get; init; }

    /// <summary>
    /// Operator property.
    /// </summary>
    public required string Operator { get; init; }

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
    /// BooleanValue property.
    /// </summary>
    public bool? BooleanValue { get; init; }

    /// <summary>
    /// DisplayOrder property.
    /// </summary>
    public int DisplayOrder { get; init; }
}

/// <summary>
/// A significant view sort.
/// </summary>
[StoreTable("saved_view_sort")]
public sealed record SavedViewSort : RegisterRow
{
    /// <summary>
    /// SavedViewRevisionId property.
    /// </summary>
    [StoreReference(typeof(SavedViewRevision), "revision_id")]
    public required string SavedViewRevisionId { get; init; }

    /// <summary>
    /// FieldName property.
    /// </summary>
    public required string FieldName { get; init; }

    /// <summary>
    /// Descending property.
    /// </summary>
    public bool Descending { get; init; }

    /// <summary>
    /// Priority property.
    /// </summary>
    public int Priority { get; init; }
}
