using Microsoft.Win32.SafeHandles;

namespace AllaVia.Store;

/// <summary>
/// Codes take implicit values from their order, so UnsafePath is 0 and default(StoreErrorCode)
/// reads as an unsafe path.
/// </summary>
public enum StoreErrorCode
{
    UnsafePath,
    FileAlreadyExists,
    FileNotFound,
    InvalidStoreFile,
    FutureSchema,
    IntegrityFailure,
    InvalidCommand,
    DuplicateGageId,
    MigrationFailure,
    IoFailure,
    /// <summary>A flat-line result correction (PRD §5.2) was not recorded; the reason is in the message.</summary>
    ResultCorrectionNotRecorded,
    /// <summary>A date correction (PRD §5.4.2) was not recorded; the reason is in the message.</summary>
    DateCorrectionNotRecorded
}

public enum UnsafeStorePathReason
{
    Unc,
    NetworkDrive,
    SyncRoot,
    RemovableMedia,
    ReparsePoint
}
