namespace AllaVia.ForeignDb;

public static class CapabilityRegistry
{
    /// <summary>
    /// Fixed when the type loads; All returns this same list every time.
    /// </summary>
    private static readonly IReadOnlyList<ForeignDatabaseCapability> Capabilities =
    [
        new("AllaViaExchangeAdapter", CapabilityStatus.Done),
        new("GageTrakAdapter", CapabilityStatus.Missing)
    ];

    public static IReadOnlyList<ForeignDatabaseCapability> All => Capabilities;
}
