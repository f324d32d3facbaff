namespace AllaVia.Store;

/// <summary>An observed environment fact.</summary>
[StoreTable("environment_observation")]
public sealed record EnvironmentObservation : RegisterRow
{
    /// <summary>Start-logged reading revision being observed.</summary>
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    /// <summary>Observation kind.</summary>
    public required string Kind { get; init; }

    /// <summary>Observed value.</summary>
    public required decimal Value { get; init; }

    /// <summary>Unit stored on the observation.</summary>
    public required string Unit { get; init; }

    /// <summary>Optional note.</summary>
    public string? Note { get; init; }
}
