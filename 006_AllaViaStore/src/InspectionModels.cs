using System.Text.Json.Serialization;

namespace AllaVia.Store;

/// <summary>
/// Numbers, including Value, are written as JSON strings and can be read back from either strings
/// or numbers.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.WriteAsString | JsonNumberHandling.AllowReadingFromString)]
public sealed record CalibrationEnvironmentInput(
    string Kind,
    decimal Value,
    string Unit,
    string? Note);

/// <summary>
/// The same number handling covers Sequence, the readings, precision and limits; a null value is
/// still written as null.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.WriteAsString | JsonNumberHandling.AllowReadingFromString)]
public sealed record CalibrationReadingInput
{
    public required string PointRevisionId { get; init; }

    public string? ReadingRevisionId { get; init; }

    public int Sequence { get; init; }

    public decimal? AsFoundValue { get; init; }

    public decimal? AsLeftValue { get; init; }

    public string AttributeResult { get; init; } = "";

    /// <summary>
    /// Left out of the output when null, so a null member and a missing one read back the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AttributeReadingInput? AttributeReadings { get; init; }

    public int? OriginalPrecision { get; init; }

    public string? Unit { get; init; }

    public string EvaluatedResult { get; init; } = "";

    public decimal? LimitedUseMinimum { get; init; }

    public decimal? LimitedUseMaximum { get; init; }

    public string? LimitedUseReason { get; init; }

    /// <summary>
    /// Stays empty when the JSON has no Repeats member.
    /// </summary>
    public IReadOnlyList<CalibrationRepeatInput> Repeats { get; init; } = [];

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<CalibrationStandardInput>? Standards { get; init; }
}

[JsonNumberHandling(JsonNumberHandling.WriteAsString | JsonNumberHandling.AllowReadingFromString)]
public sealed record CalibrationRepeatInput(
    int RepeatNumber,
    decimal? AsFoundValue,
    decimal? AsLeftValue,
    string AttributeResult)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AttributeReadingInput? AttributeReadings { get; init; }
}

[StoreTable("calibration_detail_revision")]
[StoreIntroducedIn(StoreSchemaVersion.CalibratedInspectionCsv)]
public sealed record CalibrationDetailRevision : RegisterRow
{
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    /// <summary>
    /// Held as text; read it together with ShopTimeZoneId.
    /// </summary>
    public string? PerformedLocalTime { get; init; }

    public string? ShopTimeZoneId { get; init; }

    public decimal? EstimatedHours { get; init; }

    public decimal? EstimatedCost { get; init; }

    public bool Adjusted { get; init; }

    public string? RevisionReason { get; init; }

    public required string RequestSha256 { get; init; }
}
