namespace AllaVia.Store;

/// <summary>Before/after observations of one attribute reading or repeat.</summary>
public sealed record AttributeReadingInput(string? AsFound, string? AsLeft);

/// <summary>
/// Issues the certificate of one saved calibration revision whose evidence hash the user reviewed.
/// </summary>
public sealed record CertificateIssueInput(Guid RequestId, string CalibrationRevisionId, string? EvidenceSha256);

/// <summary>
/// A named kit of saved gages. A null ExpectedRevisionId creates a new kit.
/// </summary>
public sealed record ToolKitInput(
    Guid RequestId,
    string? ExpectedRevisionId,
    string Name,
    string? Description,
    IReadOnlyList<Guid> GageUuids,
    bool IsRetired);

/// <summary>
/// One reviewed spreadsheet row: the gage to create, or none when the row only needs review.
/// </summary>
public sealed record SpreadsheetImportItem(int Row, GageRecordInput? Record, bool NeedsReview);
