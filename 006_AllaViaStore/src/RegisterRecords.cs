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

internal static class RegisterModel
{
    internal static IEnumerable<(Type RegisterLane, RegisterRow Row)> EnumerateRows(RegisterSnapshot snapshot)
    {
        foreach (var property in typeof(RegisterSnapshot).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Non-collection properties are skipped, but a string is IEnumerable, so a public
            // string property would reach the row check and throw.
            if (property.GetValue(snapshot) is not System.Collections.IEnumerable values)
                continue;

            foreach (var value in values)
            {
                // This throws lazily, after earlier rows have already been yielded.
                if (value is not RegisterRow row)
                    throw new InvalidStoreCommandException($"Snapshot property {property.Name} is not a register-row collection.");
                // The lane is the row's runtime type, not the collection's declared element type.
                yield return (row.GetType(), row);
            }
        }
    }
}

/// <summary>Finalizer material for open-use completion.</summary>
public sealed record UsageCompletionInput(
    string ExpectedRevisionId,
    string Reading);
