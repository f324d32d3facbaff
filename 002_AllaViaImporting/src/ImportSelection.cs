namespace AllaVia.Importing;

/// <summary>
/// Both records set SourceArea to "files" when callers leave it out.
/// </summary>
public sealed record ImportFileSelection(string SourceKey, string RelativePath,
    string SourceArea = "files");
public sealed record ImportFileProof(string SourceKey, string RelativePath, string State,
    long ByteLength, string Sha256, string SourceArea = "files");
