namespace AllaVia.Store;

/// <summary>
/// A maintenance, repair, or inspection performed on a gage.
/// </summary>
[StoreTable("service_event")]
public sealed record ServiceEvent : RegisterRow
{
    [StoreReference(typeof(GageRevision))]
    public required string GageRevisionId { get; init; }

    /// <summary>When the service was tied to a particular calibration, if any.</summary>
    [StoreReference(typeof(CalibrationRevision))]
    public string? CalibrationRevisionId { get; init; }

    public required string Kind { get; init; }

    public DateOnly PerformedOn { get; init; }

    /// <summary>
    /// Performer and provider organization are each optional; either, both or neither may be set.
    /// </summary>
    [StoreReference(typeof(PersonRevision))]
    public string? PerformedByPersonRevisionId { get; init; }

    [StoreReference(typeof(OrganizationRevision))]
    public string? ProviderOrganizationRevisionId { get; init; }

    public required string Description { get; init; }

    /// <summary>
    /// Null means no cost was recorded, which is distinct from a cost of zero.
    /// </summary>
    public decimal? Cost { get; init; }
}
