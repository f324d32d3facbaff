namespace AllaVia.Store;

public sealed record CalibrationWriteResult(string EntityId, string RevisionId, bool Created);

public sealed record CalibrationResultProposal(
    Guid RequestId,
    string CalibrationRevisionId,
    string GageRevisionId,
    string Outcome,
    string? Reason);

/// <summary>
/// PreservesCurrentState is false when omitted. Being records, two reviews are equal only when
/// every field, including the nested Proposal, matches.
/// </summary>
public sealed record CalibrationResultReview(
    CalibrationResultProposal Proposal,
    string HumanGageId,
    string OriginalOutcome,
    DateOnly PerformedOn,
    DateOnly? NextDueDate,
    string Availability,
    DateOnly EffectiveOn,
    bool RequiresManager,
    string ReviewHash,
    string SnapshotJson,
    bool PreservesCurrentState = false);
