using System.Collections.Generic;

namespace AllaVia.Store;

/// <summary>
/// Content fingerprint for an interoperability import.
/// </summary>
public sealed record ImportDescriptor(
    string SourceSystem,
    string MappingVersion,
    IReadOnlyDictionary<string, string> SourceSha256,
    string ContentSha256,
    string? CorrelationId = null);
