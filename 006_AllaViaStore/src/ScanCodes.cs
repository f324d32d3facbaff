/*
 * Records for a scan-code change request and a lookup's status, matching revisions and message.
 */
namespace AllaVia.Store;

public sealed record ScanCodeInput(
    Guid RequestId, string ExpectedRevisionId, string Kind, string Code, string Value, bool IsRetired = false);

public sealed record ScanCodeMatch(
    string Status,
    IReadOnlyList<ScanCodeRevision> Matches,
    string Message);
