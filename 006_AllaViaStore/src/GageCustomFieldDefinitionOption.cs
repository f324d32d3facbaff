using System.Collections.Generic;

namespace AllaVia.Store;

/// <summary>
/// One selectable custom field of a gage revision, with its type, unit and allowed values.
/// </summary>
public sealed record GageCustomFieldDefinitionOption(
    string RevisionId,
    string Name,
    CustomFieldType FieldType,
    string Unit,
    IReadOnlyList<GageCustomFieldAllowedItem> AllowedItems);
