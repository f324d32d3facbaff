namespace AllaVia.Store;

/// <summary>Declares that a guided calibration started under CalibrationRevision and GageRevision.</summary>
[StoreTable("calibration_workflow_revision"), StoreIntroducedIn(6)]
public sealed record CalibrationWorkflowRevision : RegisterRow
{
    /// <summary>Gets the CalibrationRevision carried to terminal completion.</summary>
    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public required string CalibrationRevisionId { get; init; }

    /// <summary>Gets the exact start-time GageRevision.</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionAtStart { get; init; }

    /// <summary>Gets the StatusDefinitionRevision current when the workflow began, if any.</summary>
    [StoreReference(typeof(StatusDefinitionRevision), "revision_id")]
    public string? PriorStatusDefinitionRevisionId { get; init; }

    /// <summary>Gets the user-entered calibration date.</summary>
    public DateOnly StartedOn { get; init; }

    /// <summary>Gets the UTC start-service time.</summary>
    public DateTimeOffset StartedAtUtc { get; init; }

    /// <summary>Gets the UTC terminal service time when completed.</summary>
    public DateTimeOffset? CompletedAtUtc { get; init; }
}
