using System.Text.Json.Serialization;

namespace AllaVia.Store;

/// <summary>
/// A null Restriction is left out of serialized JSON entirely instead of appearing as a null
/// property.
/// </summary>
public sealed record ApprovalProposalInput(
    Guid RequestId,
    string Kind,
    string CalibrationRevisionId,
    string GageRevisionId,
    string Reason,
    string TargetStatus,
    DateOnly EffectiveOn,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    RestrictedUseInput? Restriction = null);

public sealed record ApprovalHistoryView(
    ManagerApprovalRequest Request,
    ManagerApprovalDecision? Decision,
    bool MatchesCurrentEvidence);

public sealed record OpenCalibrationReleaseReview(
    ManagerApprovalRequest Request,
    string ReviewHash);
