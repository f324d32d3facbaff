using System.Diagnostics.CodeAnalysis;

namespace AllaVia.Store;

[StoreTable("custody_observation")]
public sealed record CustodyObservation : RegisterRow
{
    [StoreReference(typeof(GageRevision), "revision_id")] public required string GageRevisionId { get; init; }
    [StoreReference(typeof(CustodyEvent), "revision_id")] public string? CustodyEventRevisionId { get; init; }
    /// <summary>
    /// Not required, so an initializer that omits it leaves default(DateTimeOffset) instead of
    /// failing to compile.
    /// </summary>
    public DateTimeOffset ObservedAt { get; init; }
    [StoreReference(typeof(PersonRevision), "revision_id")] public string? ObservedByPersonRevisionId { get; init; }
    [StoreReference(typeof(PlaceRevision), "revision_id")] public string? PlaceRevisionId { get; init; }
    public required string Observation { get; init; }
    public CustodyObservation() { }
    /// <summary>
    /// Stands in for the generated copy constructor that `with` calls. Any property not copied here
    /// comes back as its default in every copy.
    /// </summary>
    [SetsRequiredMembers] private CustodyObservation(CustodyObservation original) : base(original) {
        GageRevisionId = original.GageRevisionId; CustodyEventRevisionId = original.CustodyEventRevisionId; ObservedAt = original.ObservedAt; ObservedByPersonRevisionId = original.ObservedByPersonRevisionId; PlaceRevisionId = original.PlaceRevisionId; Observation = original.Observation;
    }
}
