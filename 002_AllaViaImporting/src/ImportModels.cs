using AllaVia.ForeignDb;
using AllaVia.Store;

namespace AllaVia.Importing;

/// <summary>
/// Plan built from one source and one profile; ProfileSha256 and ContentSha256 hash the profile and
/// the mapped content, and the counts are keyed by area.
/// </summary>
public sealed record ImportPlan(
    ImportProfile Profile,
    RegisterSnapshot Snapshot,
    IReadOnlyList<ImportIssue> Issues,
    IReadOnlyDictionary<string, int> SourceCounts,
    IReadOnlyDictionary<string, int> MappedCounts,
    IReadOnlyDictionary<string, ForeignSourceFingerprint> SourceProof,
    string ProfileSha256,
    string ContentSha256)
{
    /// <summary>
    /// Always false, so an import plan never claims to be a complete migration.
    /// </summary>
    public bool IsCompleteMigration => false;
    public IReadOnlyList<ImportCodeValue> CodeValues { get; init; } = [];
    public IReadOnlyList<ImportAreaCoverage> Coverage { get; init; } = [];
    public string? AttachmentRoot { get; init; }
    public IReadOnlyList<ImportFileSelection> FileSelections { get; init; } = [];
    public IReadOnlyList<ImportFileProof> FileProofs { get; init; } = [];
    public IReadOnlyList<ImportFileReference> FileReferences { get; init; } = [];
}
/// <summary>
/// ReviewItems counts issues that still need a person to check them.
/// </summary>
public sealed record TrialImportResult(
    string StorePath,
    ImportResult Import,
    string ContentSha256,
    IReadOnlyDictionary<string, int> SourceCounts,
    IReadOnlyDictionary<string, int> MappedCounts,
    int ReviewItems);
