/*
 * The files attached to one gage or calibration as StoreReader.ReadRecordFiles lists them: the
 * version of the direct target's links, one entry per listed file, and whether a superseded
 * calibration revision was read.
 */
namespace AllaVia.Store;

public sealed record RecordFileInfo(
    string LinkRevisionId,
    string AttachmentRevisionId,
    string Filename,
    string MimeType,
    long ByteLength,
    string? Sha256,
    string TargetEntityType,
    string TargetRevisionId,
    string? Purpose,
    bool IsMissing);

public sealed record RecordFileView(
    string Version,
    IReadOnlyList<RecordFileInfo> Files,
    bool IsHistorical);
