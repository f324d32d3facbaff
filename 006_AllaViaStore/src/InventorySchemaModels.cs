using System.ComponentModel;
using System.Text.Json.Serialization;

namespace AllaVia.Store;

/// <summary>A committed active or retired Place Revision.</summary>
[StoreTable("place_revision")]
public sealed record PlaceRevision : RegisterRow
{
    /// <summary>Gets the caller-provided Place display name.</summary>
    public required String DisplayName { get; init; }

    /// <summary>Gets the closed storage Place Kind value.</summary>
    public required String Kind { get; init; }

    /// <summary>Gets the optional committed parent Place Revision identity.</summary>
    [StoreReference(typeof(PlaceRevision), "revision_id")]
    public String? ParentPlaceRevisionId { get; init; }

    /// <summary>Gets whether this committed Place Revision is active.</summary>
    public Boolean IsActive { get; init; }
}

/// <summary>A committed active or retired Status Definition Revision.</summary>
[StoreTable("status_definition_revision")]
public sealed record StatusDefinitionRevision : RegisterRow
{
    /// <summary>Gets the caller-provided Status Definition name.</summary>
    public required String Name { get; init; }

    /// <summary>Gets the optional caller-provided status meaning.</summary>
    public String? Meaning { get; init; }

    /// <summary>Gets the caller-provided display color token.</summary>
    public required String Color { get; init; }

    /// <summary>Gets whether status observations with this definition participate in due-list selection.</summary>
    public Boolean ParticipatesInDueList { get; init; }

    /// <summary>Gets whether this committed Status Definition Revision is retired.</summary>
    public Boolean IsRetired { get; init; }
}

/// <summary>A committed gage-identity revision with a compound reference to its gage identity.</summary>
[StoreTable("gage_revision")]
[StoreCompositeReference(
    "gage_identity",
    new String[] { "EntityId", "GageUuid" },
    new String[] { "entity_id", "gage_uuid" })]
public sealed record GageRevision : RegisterRow
{
    /// <summary>Gets the stable gage UUIDv7.</summary>
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid GageUuid { get; init; }

    /// <summary>Gets the caller-provided human gage id.</summary>
    public required String HumanGageId { get; init; }

    /// <summary>Gets the caller-provided gage description.</summary>
    public required String Description { get; init; }

    /// <summary>Gets the optional caller-provided notes.</summary>
    public String? Notes { get; init; }

    /// <summary>Gets the committed Gage Type Pick List Item Revision identity.</summary>
    [StoreReference(typeof(PickListItemRevision), "revision_id")]
    public String? TypePickListItemRevisionId { get; init; }

    /// <summary>Gets the committed Department Pick List Item Revision identity.</summary>
    [StoreReference(typeof(PickListItemRevision), "revision_id")]
    public String? DepartmentPickListItemRevisionId { get; init; }

    /// <summary>Gets the committed Manufacturer Organization Revision identity.</summary>
    [StoreReference(typeof(OrganizationRevision), "revision_id")]
    public String? ManufacturerOrganizationRevisionId { get; init; }

    /// <summary>Gets the caller-provided model facet.</summary>
    public String? Model { get; init; }

    /// <summary>Gets the caller-provided serial number facet.</summary>
    public String? SerialNumber { get; init; }

    /// <summary>Gets the caller-provided asset number facet.</summary>
    public String? AssetNumber { get; init; }

    /// <summary>Gets the committed owning Organization Revision identity when ownership is Organization-owned.</summary>
    [StoreReference(typeof(OrganizationRevision), "revision_id")]
    public String? OwnerOrganizationRevisionId { get; init; }

    /// <summary>Gets the committed owning Person Revision identity when ownership is person-owned.</summary>
    [StoreReference(typeof(PersonRevision), "revision_id")]
    public String? OwnerPersonRevisionId { get; init; }

    /// <summary>Gets the closed storage ownership value.</summary>
    public required String OwnershipKind { get; init; }

    /// <summary>Gets whether this gage revision is a Reference Standard.</summary>
    public Boolean IsReferenceStandard { get; init; }

    /// <summary>Gets the preserved Reference Standard traceability identifier.</summary>
    public String? TraceabilityIdentifier { get; init; }

    /// <summary>Gets the caller-provided measurement unit.</summary>
    public String? MeasurementUnit { get; init; }

    /// <summary>Gets the inclusive lower measurement range boundary.</summary>
    public Decimal? RangeMinimum { get; init; }

    /// <summary>Gets the inclusive upper measurement range boundary.</summary>
    public Decimal? RangeMaximum { get; init; }

    /// <summary>Gets the caller-provided resolution.</summary>
    public Decimal? Resolution { get; init; }

    /// <summary>Gets the caller-provided free-form accuracy class.</summary>
    public String? AccuracyClass { get; init; }

    /// <summary>Gets the optional caller-provided service date.</summary>
    public DateOnly? ServiceDate { get; init; }

    /// <summary>Gets the optional caller-provided retirement date preserved on the gage row.</summary>
    public DateOnly? RetirementDate { get; init; }

    /// <summary>Gets the optional caller-provided retirement reason preserved on the gage row.</summary>
    public String? RetirementReason { get; init; }

    /// <summary>Gets the committed Home Place Revision identity.</summary>
    [StoreReference(typeof(PlaceRevision), "revision_id")]
    public String? HomePlaceRevisionId { get; init; }

    /// <summary>Gets the committed default Calibration Provider Organization Revision identity.</summary>
    [StoreReference(typeof(OrganizationRevision), "revision_id")]
    public String? DefaultProviderOrganizationRevisionId { get; init; }

    /// <summary>Gets the caller-provided service-hours estimate preserved on the gage row.</summary>
    public Decimal? EstimatedCalibrationHours { get; init; }

    /// <summary>Gets the caller-provided cost estimate preserved on the gage row.</summary>
    public Decimal? EstimatedCalibrationCost { get; init; }

    /// <summary>Gets the optional parent calibrated-at-location distinct gage UUIDv7.</summary>
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid? ParentGageUuid { get; init; }

    /// <summary>Gets the optional source gage UUIDv7.</summary>
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid? ClonedFromGageUuid { get; init; }

    /// <summary>Gets the committed Template Revision identity for template-originated data.</summary>
    [StoreReference(typeof(TemplateRevision), "revision_id")]
    public String? TemplateRevisionId { get; init; }

    /// <summary>Gets the committed Restricted Use Approval Revision identity.</summary>
    [StoreIntroducedIn(24)]
    [StoreReference(typeof(ManagerApprovalRequest), "revision_id")]
    public String? RestrictedUseApprovalRevisionId { get; init; }
}
