using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Revision, enabled gages, and blocking returns at one projected moment.</summary>
public sealed record StatusRuleView(
    StatusDefinitionRevision Definition,
    string LockedReason,
    IReadOnlyList<StatusRuleGage> Gages,
    IReadOnlyList<StatusRuleReturn> PendingReturns)
{
    /// <summary>Whether every covered gage already has a current request record.</summary>
    public bool RequestRecorded { get; init; }
}

/// <summary>A proposed status rule together with the view it was reviewed against.</summary>
public sealed record StatusRuleReview(
    StatusRuleInput Proposal,
    StatusRuleView Before,
    string ReviewHash);
