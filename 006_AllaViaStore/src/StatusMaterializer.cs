namespace AllaVia.Store;

public sealed record StatusRuleInput(
    Guid RequestId,
    string StatusRevisionId,
    bool ParticipatesInDueList,
    string? Reason);

public sealed record StatusRuleGage(
    Guid GageUuid,
    string HumanGageId,
    string GageRevisionId,
    string StatusEventRevisionId,
    DateOnly EffectiveOn);

/// <summary>
/// Keys a returned gage by human ID rather than UUID, with its calibration revision.
/// </summary>
public sealed record StatusRuleReturn(
    string HumanGageId,
    string CalibrationRevisionId);
