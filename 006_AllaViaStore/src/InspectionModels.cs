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
    string? Note)
{
    /// <summary>A saved observation as an input that can be saved again.</summary>
    internal static CalibrationEnvironmentInput FromRow(EnvironmentObservation row) =>
        new(row.Kind, row.Value, row.Unit, row.Note);
}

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

    /// <summary>
    /// A saved reading as an input that keeps its revision id; repeats, attribute observations and
    /// standards are read from their own rows.
    /// </summary>
    internal static CalibrationReadingInput FromReading(Reading row) => new()
    {
        PointRevisionId = row.CalibrationPlanPointRevisionId,
        ReadingRevisionId = row.RevisionId,
        Sequence = row.Sequence,
        AsFoundValue = row.AsFoundValue,
        AsLeftValue = row.AsLeftValue,
        AttributeResult = row.AttributeResult ?? "",
        OriginalPrecision = row.OriginalPrecision,
        Unit = row.Unit,
        EvaluatedResult = row.EvaluatedResult,
        LimitedUseMinimum = row.LimitedUseMinimum,
        LimitedUseMaximum = row.LimitedUseMaximum,
        LimitedUseReason = row.LimitedUseReason,
        Repeats = null!
    };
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

    /// <summary>A saved repeat as an input; its attribute observations are read separately.</summary>
    internal static CalibrationRepeatInput FromRow(ReadingRepeat row) =>
        new(row.RepeatNumber, row.AsFoundValue, row.AsLeftValue, row.AttributeResult ?? "");
}

[StoreTable("calibration_detail_revision")]
[StoreIntroducedIn(5)]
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
