using System.Text.Json;
using System.Text.Json.Serialization;

namespace AllaVia.Store;

/// <summary>
/// Numbers are written as JSON strings and may be read from either strings or numbers, so an
/// ActualCost of 12.5 goes out as "12.5".
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
public sealed record CalibrationRecordInput
{
    /// <summary>
    /// Null is left out when writing, so absent and null read back the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SelectedPointRevisionIds { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? CompletionDueDate { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CalibrationAvailabilityChoice? CompletionAvailability { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public UsageCompletionInput? CompletionUsage { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompletionCalendarRevisionId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CalibrationCompletionMovement? CompletionMovement { get; init; }
    public Guid RequestId { get; init; }
    public Guid GageUuid { get; init; }
    public string? EntityId { get; init; }
    public string? ExpectedRevisionId { get; init; }
    public string ExpectedGageRevisionId { get; init; } = "";
    public DateOnly PerformedOn { get; init; }
    public string PerformedLocalTime { get; init; } = "";
    /// <summary>
    /// The null! default only quiets the compiler, so a body without this property leaves it null.
    /// </summary>
    public GageTermSelection Performer { get; init; } = null!;
    public GageTermSelection Provider { get; init; } = null!;
    public GageTermSelection Department { get; init; } = null!;
    /// <summary>
    /// This default is kept only when the property is missing from the JSON.
    /// </summary>
    public string WorkType { get; init; } = "Calibration";
    public string AsFoundCondition { get; init; } = "";
    public string Outcome { get; init; } = "";
    public string Findings { get; init; } = "";
    public string ActionRequired { get; init; } = "";
    public string CertificateNumber { get; init; } = "";
    public string CertificateIssuer { get; init; } = "";
    public decimal? EstimatedHours { get; init; }
    public decimal? EstimatedCost { get; init; }
    public decimal? ActualHours { get; init; }
    public decimal? ActualCost { get; init; }
    public string AccountReference { get; init; } = "";
    public string JobReference { get; init; } = "";
    public string PurchaseOrder { get; init; } = "";
    public string CustomerReference { get; init; } = "";
    public decimal? UncertaintyValue { get; init; }
    public string UncertaintyUnit { get; init; } = "";
    public string UncertaintyKind { get; init; } = "";
    public bool Adjusted { get; init; }
    public string RevisionReason { get; init; } = "";
    public IReadOnlyList<CalibrationEnvironmentInput> Environment { get; init; } = [];
    public IReadOnlyList<CalibrationReadingInput> Readings { get; init; } = [];
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AffectedWorkReviewInput? AffectedWorkReview { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecordFileChanges? Files { get; init; }
    /// <summary>
    /// Unlike Environment and Readings, this stays null when missing, so null and an empty list can
    /// be told apart.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CalibrationStandardInput>? Standards { get; init; }
}

/// <summary>Storage location and custody move recorded with a calibration completion.</summary>
public sealed record CalibrationCompletionMovement(GageTermSelection? StorageLocation = null, CustodyInput? Custody = null);
