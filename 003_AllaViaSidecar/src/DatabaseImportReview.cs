using AllaVia.ForeignDb;
using AllaVia.Importing;

namespace AllaVia.Sidecar;

/// <summary>One kind of import issue and how many rows carry it.</summary>
internal sealed record ImportNotice(string Code, string Area, string Message, int Count);

/// <summary>Everything the shop owner must be shown before an import commit.</summary>
internal sealed record DatabaseImportReview(
    string ReviewId,
    string SourcePath,
    string ProfilePath,
    string TargetPath,
    DateTimeOffset ReviewedAt,
    string ProfileFileSha256,
    string SnapshotSha256,
    IReadOnlyDictionary<string, ForeignSourceFingerprint> SourceProof,
    string ShopName,
    IReadOnlyDictionary<string, int> SourceCounts,
    IReadOnlyDictionary<string, int> MappedCounts,
    IReadOnlyList<ImportNotice> Notices,
    int ReviewItems)
{
    /// <summary>
    /// These optional lists default to empty arrays, so a review built without them reads as empty
    /// rather than null.
    /// </summary>
    public IReadOnlyList<ImportCodeDecision> Decisions { get; init; } = Array.Empty<ImportCodeDecision>();

    public IReadOnlyList<ImportCodeValue> CodeValues { get; init; } = Array.Empty<ImportCodeValue>();

    public IReadOnlyList<ImportAreaCoverage> Coverage { get; init; } = Array.Empty<ImportAreaCoverage>();

    /// <summary>
    /// Unlike the lists around it, this has no default and stays null when not set.
    /// </summary>
    public string? AttachmentRoot { get; init; }

    public IReadOnlyList<ImportFileSelection> FileSelections { get; init; } = Array.Empty<ImportFileSelection>();

    public IReadOnlyList<ImportFileProof> FileProofs { get; init; } = Array.Empty<ImportFileProof>();

    public IReadOnlyList<ImportFileReference> FileReferences { get; init; } = Array.Empty<ImportFileReference>();
}
