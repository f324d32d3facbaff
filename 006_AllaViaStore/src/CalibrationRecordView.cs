using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Arguments bind by position, so new parameters go after the defaulted ones and existing ones keep
/// their order. Optional lists default to null rather than empty, so readers must handle both.
/// Generated record equality compares the lists by reference, not by their contents.
/// </summary>
public sealed record CalibrationRecordView(
    CalibrationRecordInput Record,
    string RevisionId,
    CalibrationState State,
    string HumanGageId,
    string Description,
    string RecordedBy,
    DateTimeOffset? RecordedAtUtc,
    string ShopTimeZoneId,
    DateOnly? NextDueDate,
    IReadOnlyList<CalibrationPointView> Points,
    IReadOnlyList<ReadingStandardSnapshot> Standards,
    IReadOnlyList<CalibrationInstructionView> Instructions,
    bool IsCurrent,
    bool CanComplete = false,
    string? PriorStatus = null,
    int? IntervalValue = null,
    string? IntervalUnit = null,
    IReadOnlyList<KnownGoodPointView>? KnownGoodPoints = null,
    IReadOnlyList<OotDisposition>? EarlierReviewEvidence = null,
    IReadOnlyList<CalibrationSavedVersion>? SavedVersions = null,
    IReadOnlyList<ReadingLimitEvaluation>? LimitEvaluations = null,
    IReadOnlyList<CalibrationDateCorrection>? DateCorrections = null,
    IReadOnlyList<VerificationCheckRelease>? VerificationReleases = null,
    IReadOnlyList<KnownGoodPointView>? ReleaseEvidenceCandidates = null,
    IReadOnlyList<ApprovalHistoryView>? CorrectionApprovals = null,
    IReadOnlyList<ApprovalHistoryView>? ResultCorrections = null,
    ImportedCompletionEvidence? ImportedCompletion = null,
    RestrictedUseView? CurrentRestrictedUse = null,
    string? CurrentAvailability = null,
    IReadOnlyList<ImportedCalibrationInstructionReference>? ImportedInstructionReferences = null);
