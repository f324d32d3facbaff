namespace AllaVia.ForeignDb;

public sealed record ForeignGage(string Id, string Name, string SerialNumber, string? Description);

public sealed record ForeignCalibration(
    string Id,
    string GageId,
    DateTimeOffset PerformedAt,
    string Outcome,
    string? Technician);

public sealed record ForeignReading(
    string Id,
    string CalibrationId,
    string Name,
    decimal Value,
    string Unit);

/// <summary>
/// Records read from a foreign source.
/// </summary>
public sealed class ForeignDatabaseRecords
{
    /// <summary>
    /// The lists are stored as passed, not copied. The internal constructor keeps construction
    /// within this assembly.
    /// </summary>
    internal ForeignDatabaseRecords(
        IReadOnlyList<ForeignGage> gages,
        IReadOnlyList<ForeignCalibration> calibrations,
        IReadOnlyList<ForeignReading> readings)
    {
        Gages = gages;
        Calibrations = calibrations;
        Readings = readings;
    }

    public IReadOnlyList<ForeignGage> Gages { get; }
    public IReadOnlyList<ForeignCalibration> Calibrations { get; }
    public IReadOnlyList<ForeignReading> Readings { get; }
}
