using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed record RetireGageTermInput(string Category, string RevisionId, string TargetType);

/// <summary>
/// GageUuid is nullable, so a scan result can carry a Status and Message without naming any gage.
/// </summary>
public sealed record GageScanResult(
    string Status,
    Guid? GageUuid,
    string HumanGageId,
    bool PreviousId,
    string Message);

public sealed record CalibrationAvailabilityChoice(string StatusRevisionId);

public sealed record CalibrationAvailabilityOption(string RevisionId, string Name);

/// <summary>
/// Record equality compares all eight fields, so evidence differing in any one revision id counts
/// as distinct.
/// </summary>
public sealed record ImportedCompletionEvidence(
    string Source,
    string PreviousCalibrationRevisionId,
    string ReviewedGageRevisionId,
    bool StatusWasChosen,
    string ChosenStatusRevisionId,
    string ChosenStatus,
    string AvailabilityAtReview,
    string AvailabilityAfterCompletion);

public sealed record ImportReviewCount(string Area, int Count);

public sealed record ImportReviewIssueCount(string Code, string Area, int Count, string Message);
