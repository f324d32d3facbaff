using System.Text.Json;

namespace AllaVia.Store;

/// <summary>Inputs for <c>usage-record</c>.</summary>
/// <remarks>Decimal strings remain exact strings at the Store boundary.</remarks>
public sealed record UsageInput(
    Guid RequestId,
    Guid GageUuid,
    string ExpectedRevisionId,
    string Kind,
    string? Reading = null,
    string? Reason = null,
    bool? Enabled = null,
    string? Unit = null,
    string? Limit = null,
    string? CountingRule = null,
    string? Enforcement = null,
    string? OldMeterFinal = null,
    string? CalibrationRevisionId = null);
