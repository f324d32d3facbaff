/*
 * Row and view records for tool kits: each ToolKitRevision row stores a kit's name, retired flag,
 * request hash and recorder, and ToolKitMember rows link a kit revision to gages identified by
 * entity id plus UUID, ordered by Sequence. ToolKitView and UsageInput are plain shapes for
 * reading a kit and submitting usage.
 */
namespace AllaVia.Store;

[StoreTable("tool_kit_revision")]
[StoreIntroducedIn(28)]
public sealed record ToolKitRevision : RegisterRow
{
    public required string Name { get; init; }
    public string? Description { get; init; }
    public bool IsRetired { get; init; }
    public required string RequestHash { get; init; }
    public required string RecorderWindowsSid { get; init; }
    public required string RecorderMachineName { get; init; }
    /// <summary>
    /// Nullable, so a revision can exist without an account link; when set, the attribute points it
    /// at AccessAccountRevision's revision_id.
    /// </summary>
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RecorderAccountRevisionId { get; init; }
}

[StoreTable("tool_kit_member")]
[StoreIntroducedIn(28)]
[StoreCompositeReference("gage_identity", new[] { nameof(ToolKitMember.GageEntityId), nameof(ToolKitMember.GageUuid) }, new[] { "entity_id", "gage_uuid" })]
public sealed record ToolKitMember : RegisterRow
{
    [StoreReference(typeof(ToolKitRevision), "revision_id")] public required string KitRevisionId { get; init; }
    public required string GageEntityId { get; init; }
    public Guid GageUuid { get; init; }
    public int Sequence { get; init; }
}

public sealed record ToolKitGage(Guid GageUuid, string HumanGageId);
public sealed record ToolKitView(string RevisionId, string Name, string? Description, bool IsRetired, IReadOnlyList<ToolKitGage> Gages);
public sealed record UsageInput(Guid RequestId, Guid GageUuid, string ExpectedRevisionId, string Kind, string? Reading = null, string? Reason = null, bool? Enabled = null, string? Unit = null, string? Limit = null, string? CountingRule = null, string? Enforcement = null, string? OldMeterFinal = null, string? CalibrationRevisionId = null);
