namespace AllaVia.Sidecar;

/// <summary>A key/text pair in the transfer payload.</summary>
internal sealed record DraftTextEntry(string Key, string Value, string Sha256);

/// <summary>
/// Record equality compares Entries and Files by reference, not by their contents.
/// </summary>
internal sealed record DraftTransferManifest(
    int Version,
    string ShopId,
    string AccountId,
    string SourceCommitId,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<DraftTextEntry> Entries,
    IReadOnlyList<FileDraft> Files);
