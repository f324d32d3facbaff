namespace AllaVia.Store;

/// <summary>
/// The entity id and UUID must match one gage_identity row together, so both columns name the same
/// gage rather than each being checked on its own.
/// </summary>
[StoreTable("custody_transaction")]
[StoreIntroducedIn(17)]
[StoreCompositeReference(
    "gage_identity",
    new[] { nameof(GageEntityId), nameof(GageUuid) },
    new[] { "entity_id", "gage_uuid" })]
public sealed record CustodyTransaction : RegisterRow
{
    public required string GageEntityId { get; init; }
    public Guid GageUuid { get; init; }

    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    public required string Kind { get; init; }

    // Points back at another row of this same table by revision_id; null leaves the row unlinked.
    [StoreReference(typeof(CustodyTransaction), "revision_id")]
    public string? CheckoutRevisionId { get; init; }

    public string? Holder { get; init; }
    public string? Destination { get; init; }
    public string? JobReference { get; init; }
    public string? Note { get; init; }
    public DateOnly? ExpectedReturnOn { get; init; }
    public DateTimeOffset RecordedAtUtc { get; init; }
    public required string RecordedBy { get; init; }

    public required string RecorderWindowsSid { get; init; }
    public required string RecorderMachineName { get; init; }

    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RecorderAccountRevisionId { get; init; }

    public string? StatusAtRecording { get; init; }
    public DateOnly? DueDateAtRecording { get; init; }
    public required string DueStateAtRecording { get; init; }

    public required string RequestHash { get; init; }
}

public sealed record LegacyCustodyFact(
    string RevisionId,
    DateTimeOffset OccurredAt,
    string Description);

/// <summary>
/// Legacy entries carry only a revision id, time and description, unlike full History rows. Usage
/// is null when not supplied.
/// </summary>
public sealed record CustodyView(
    Guid GageUuid,
    string HumanGageId,
    string? LatestTransactionId,
    CustodyTransaction? Checkout,
    string Status,
    DateOnly? DueDate,
    string DueState,
    string ProductionBlockReason,
    IReadOnlyList<CustodyTransaction> History,
    IReadOnlyList<LegacyCustodyFact> Legacy,
    UsageSummary? Usage = null,
    IReadOnlyList<string>? CheckoutWarnings = null);
