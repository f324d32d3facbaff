namespace AllaVia.Store;

/// <summary>A person's out-of-tolerance handling decision.</summary>
[StoreTable("oot_disposition")]
public sealed record OotDisposition : RegisterRow
{
    /// <summary>Start-logged reading revision being evaluated.</summary>
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    /// <summary>Affected work free text.</summary>
    public string? AffectedWork { get; init; }

    /// <summary>Evaluation summary.</summary>
    public string? Evaluation { get; init; }

    /// <summary>Disposition summary.</summary>
    public string? Disposition { get; init; }

    /// <summary>Notification reference.</summary>
    public string? CustomerNotificationReference { get; init; }
}
