namespace AllaVia.Store;

public sealed record GageCustomFieldInput
{
    /// <summary>
    /// Optional here, unlike GageCustomFieldRecord where it is required, so an input can be built
    /// without naming a definition revision.
    /// </summary>
    public string? DefinitionRevisionId { get; init; }

    public required string Name { get; init; }

    public CustomFieldType FieldType { get; init; }

    public string? Unit { get; init; }

    public string? TextValue { get; init; }

    public decimal? NumberValue { get; init; }

    public DateOnly? DateValue { get; init; }

    public string? ListItemRevisionId { get; init; }

    public bool? BooleanValue { get; init; }
}

public sealed record GageCustomFieldAllowedItem(string RevisionId, string DisplayName);

public sealed record GageCustomFieldRecord
{
    public required string DefinitionRevisionId { get; init; }

    public required string Name { get; init; }

    public CustomFieldType FieldType { get; init; }

    public string? Unit { get; init; }

    public string? TextValue { get; init; }

    public decimal? NumberValue { get; init; }

    public DateOnly? DateValue { get; init; }

    public string? ListItemRevisionId { get; init; }

    public bool? BooleanValue { get; init; }

    /// <summary>
    /// Defaults to an empty string, so a record built without a display value shows blank instead
    /// of null.
    /// </summary>
    public string DisplayValue { get; init; } = string.Empty;

    /// <summary>
    /// Left unset, this is an empty list rather than null, so callers can enumerate it directly.
    /// </summary>
    public IReadOnlyList<GageCustomFieldAllowedItem> AllowedItems { get; init; } = [];
}

public sealed record GageProcedureOption(
    string RevisionId,
    string ProcedureIdentity,
    string RevisionCode,
    string Title,
    string MediaType,
    string Text);

public sealed record GageReferenceStandardOption(
    Guid GageUuid,
    string HumanGageId,
    string Description,
    string? SerialNumber,
    DateOnly? NextDueDate,
    string? TraceabilityIdentifier);
