using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>A non-recoverable store-layer failure that carries a stable category.</summary>
public abstract class StoreException(StoreErrorCode code, string message, Exception? innerException = null) : Exception(message, innerException)
{
    /// <summary>Gets the stable category for this failure.</summary>
    public StoreErrorCode Code { get; } = code;
}

/// <summary>The requested path is not a permitted AllaVia database location.</summary>
public sealed class UnsafeStorePathException : StoreException
{
    /// <summary>
    /// The message embeds both the rejected path and the reason. The same values are kept as
    /// properties, so callers need not parse the text.
    /// </summary>
    internal UnsafeStorePathException(string path, UnsafeStorePathReason reason)
        : base(StoreErrorCode.UnsafePath, $"AllaVia stores are not allowed at '{path}' ({reason}).")
    {
        Path = path;
        Reason = reason;
    }

    /// <summary>Gets the rejected path.</summary>
    public string Path { get; }

    /// <summary>Gets why the path was rejected.</summary>
    public UnsafeStorePathReason Reason { get; }
}

/// <summary>A create operation refused to replace an existing file.</summary>
public sealed class StoreFileAlreadyExistsException : StoreException
{
    /// <summary>
    /// Raised instead of overwriting, so the existing file is left untouched.
    /// </summary>
    internal StoreFileAlreadyExistsException(string path) : base(StoreErrorCode.FileAlreadyExists, $"A file already exists at '{path}'.") { }
}

/// <summary>An open operation was asked to read a nonexistent store.</summary>
public sealed class StoreFileNotFoundException : StoreException
{
    internal StoreFileNotFoundException(string path) : base(StoreErrorCode.FileNotFound, $"No store exists at '{path}'.") { }
}

/// <summary>The file exists but is not a valid AllaVia store.</summary>
public sealed class InvalidStoreFileException : StoreException
{
    internal InvalidStoreFileException(string message, Exception? innerException = null) : base(StoreErrorCode.InvalidStoreFile, message, innerException) { }
}

/// <summary>The store was written by a newer major schema than this Store package understands.</summary>
public sealed class FutureStoreSchemaException : StoreException
{
    /// <summary>
    /// Both versions are kept so a caller can report the gap between the file's schema and the
    /// supported one.
    /// </summary>
    internal FutureStoreSchemaException(int actualVersion, int supportedVersion)
        : base(StoreErrorCode.FutureSchema, $"Store schema {actualVersion} is newer than supported schema {supportedVersion}.")
    {
        ActualVersion = actualVersion;
        SupportedVersion = supportedVersion;
    }

    /// <summary>Gets the file schema version.</summary>
    public int ActualVersion { get; }

    /// <summary>Gets the supported schema version.</summary>
    public int SupportedVersion { get; }
}

/// <summary>SQLite integrity or foreign-key validation failed after migration.</summary>
public sealed class StoreIntegrityException : StoreException
{
    /// <summary>
    /// Carries no inner exception, so the message alone describes what failed.
    /// </summary>
    internal StoreIntegrityException(string message) : base(StoreErrorCode.IntegrityFailure, message) { }
}

/// <summary>A domain write command was rejected before history was changed.</summary>
public class InvalidStoreCommandException : StoreException
{
    /// <summary>
    /// These factories share this type but carry their own codes, so catch by type and branch on
    /// Code to tell the correction failures apart.
    /// </summary>
    internal static InvalidStoreCommandException UnrecordedResultCorrection(
        string message,
        Exception? cause = null) =>
        new(StoreErrorCode.ResultCorrectionNotRecorded, message, cause);

    internal static InvalidStoreCommandException UnrecordedDateCorrection(
        string message,
        Exception? cause = null) =>
        new(StoreErrorCode.DateCorrectionNotRecorded, message, cause);

    /// <summary>
    /// Private, so outside the factories the only code this type can carry is InvalidCommand.
    /// </summary>
    private InvalidStoreCommandException(StoreErrorCode code, string message, Exception? cause)
        : base(code, message, cause)
    {
    }

    internal InvalidStoreCommandException(string message) : base(StoreErrorCode.InvalidCommand, message) { }
    internal InvalidStoreCommandException(string message, Exception innerException) : base(StoreErrorCode.InvalidCommand, message, innerException) { }
}

/// <summary>A proposed Gage ID is already used; the inline user message is deliberately self-contained.</summary>
public sealed class DuplicateGageIdException : StoreException
{
    /// <summary>
    /// The conflicting UUID and description are kept apart from the message, so a caller can act on
    /// the conflict without reading the text.
    /// </summary>
    internal DuplicateGageIdException(string humanGageId, Guid conflictingGageUuid, string conflictingDescription)
        : base(StoreErrorCode.DuplicateGageId, $"Gage ID '{humanGageId}' was taken by {humanGageId} — {conflictingDescription}. Your new-gage form is unchanged.")
    {
        HumanGageId = humanGageId;
        ConflictingGageUuid = conflictingGageUuid;
        ConflictingDescription = conflictingDescription;
    }

    /// <summary>Gets the exact proposed Gage ID.</summary>
    public string HumanGageId { get; }

    /// <summary>Gets the immutable UUID of the conflicting Gage.</summary>
    public Guid ConflictingGageUuid { get; }

    /// <summary>Gets the disclosed designation, location, or model of the conflict.</summary>
    public string ConflictingDescription { get; }
}

/// <summary>A schema transition failed and its containing migration transaction was rolled back.</summary>
public sealed class StoreMigrationException : StoreException
{
    internal StoreMigrationException(string message, Exception innerException) : base(StoreErrorCode.MigrationFailure, message, innerException) { }
}

/// <summary>A required file, directory, or lock operation failed without corrupting an existing store.</summary>
public sealed class StoreIoException : StoreException
{
    /// <summary>
    /// Always wraps a cause, so the underlying IO or SQLite failure stays reachable through
    /// InnerException.
    /// </summary>
    internal StoreIoException(string message, Exception innerException) : base(StoreErrorCode.IoFailure, message, innerException) { }
}
