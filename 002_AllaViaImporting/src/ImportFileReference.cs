/*
 * Immutable record describing one source attachment reference; SourceArea defaults to "files".
 */
namespace AllaVia.Importing;

public sealed record ImportFileReference(
    string SourceKey, string Filename, string Target, bool CanBind, string Note, string SourceArea = "files");
