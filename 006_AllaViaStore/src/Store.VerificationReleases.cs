using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Canonical verification-check constants. The curated editor
/// preserves the historical verification vocabulary for compatibility.</summary>
public static class VerificationChecks
{
    /// <summary>
    /// IsCheck matches this text exactly, so stored records keep matching only while it stays
    /// unchanged.
    /// </summary>
    public const string WorkType = "Verification Check";
    public const string HoldStatus = "Failed verification check";

    /// <summary>
    /// Also accepts the lower-case "verification" spelling. Comparison is ordinal and
    /// case-sensitive, so other casings and null return false.
    /// </summary>
    public static bool IsCheck(string? value) =>
        value == WorkType || value == "verification";
}

/// <summary>Caller-submitted facts for recording the application of an editor-
/// accepted, pre-signed verification-release calibration.</summary>
public sealed record VerificationReleaseProposal(
    Guid RequestId,
    string CalibrationRevisionId,
    string GageRevisionId,
    DateOnly EffectiveOn,
    string TargetStatus,
    string Reason,
    string EvidenceSummary,
    string? PassingRecordRevisionId = null);

/// <summary>Exact non-mutating preflight outcome. ReviewHash and the
/// availability projection are reevaluated at execution; SnapshotJson is the
/// open Calibration-parent snapshot both sides verify.</summary>
public sealed record VerificationReleaseReview(
    VerificationReleaseProposal Proposal,
    string HumanGageId,
    string AvailabilityAfterRelease,
    int OtherHolds,
    bool RequiresManager,
    string ReviewHash,
    string SnapshotJson);
