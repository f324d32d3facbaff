namespace AllaVia.Store;

[StoreTable("person_revision")]
public sealed record PersonRevision : RegisterRow
{
    public required string DisplayName { get; init; }

    public string? EmployeeCode { get; init; }

    /// <summary>
    /// IsActive defaults to false, so a new person row is inactive unless the creator sets it
    /// explicitly.
    /// </summary>
    public bool IsActive { get; init; }
}

[StoreTable("organization_revision")]
public sealed record OrganizationRevision : RegisterRow
{
    public required string DisplayName { get; init; }

    public required string Kind { get; init; }

    public string? Address { get; init; }

    public string? ContactName { get; init; }

    public string? ContactPhone { get; init; }

    public string? ContactEmail { get; init; }

    public bool IsActive { get; init; }
}
