/*
 * Row type for the scan_code_revision table, present from schema version 29, holding a code's
 * kind, value, retirement flag, request hash and recorder identity.
 */
namespace AllaVia.Store;

[StoreTable("scan_code_revision")]
[StoreIntroducedIn(29)]
public sealed record ScanCodeRevision : RegisterRow
{
    public required string Kind { get; init; }
    public required string Code { get; init; }
    public required string Value { get; init; }
    public bool IsRetired { get; init; }
    public required string RequestHash { get; init; }
    public required string RecorderWindowsSid { get; init; }
    public required string RecorderMachineName { get; init; }
    /// <summary>
    /// Nullable, so a revision may have no linked account revision.
    /// </summary>
    [StoreReference(typeof(AccessAccountRevision), "revision_id")]
    public string? RecorderAccountRevisionId { get; init; }
}
