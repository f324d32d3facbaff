namespace AllaVia.ForeignDb;

/// <summary>
/// An adapter's name with its completion status, as listed by CapabilityRegistry.
/// </summary>
public sealed record ForeignDatabaseCapability(string AdapterName, CapabilityStatus Status);
