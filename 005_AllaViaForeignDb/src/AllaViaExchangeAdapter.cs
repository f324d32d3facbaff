using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace AllaVia.ForeignDb;

public sealed class AllaViaExchangeAdapter
{
    /// <summary>
    /// A private constructor means no code outside this class can create an instance.
    /// </summary>
    private AllaViaExchangeAdapter()
    {
    }
}

public sealed class GageTrakAdapter
{
    private GageTrakAdapter()
    {
    }
}

/// <summary>
/// Constructors are internal, so only this assembly raises these errors; callers catch this base
/// type to handle every foreign-file failure.
/// </summary>
public abstract class ForeignDatabaseException : Exception
{
    internal ForeignDatabaseException(string message)
        : base(message)
    {
    }

    internal ForeignDatabaseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class SourceNotFoundException : ForeignDatabaseException
{
    internal SourceNotFoundException(string message)
        : base(message)
    {
    }

    internal SourceNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Always wraps the underlying exception; there is no message-only constructor.
/// </summary>
public sealed class SourceInUseException : ForeignDatabaseException
{
    internal SourceInUseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Raised from a message alone, with no wrapped exception.
/// </summary>
public sealed class NotSqliteFileException : ForeignDatabaseException
{
    internal NotSqliteFileException(string message)
        : base(message)
    {
    }
}

public sealed class UnreadableOrEncryptedDatabaseException : ForeignDatabaseException
{
    internal UnreadableOrEncryptedDatabaseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class SourceChangedException : ForeignDatabaseException
{
    internal SourceChangedException(string message)
        : base(message)
    {
    }

    internal SourceChangedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class SchemaNotRecognisedException : ForeignDatabaseException
{
    internal SchemaNotRecognisedException(string message)
        : base(message)
    {
    }

    internal SchemaNotRecognisedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Left and Right each keep their own fingerprint map.
/// </summary>
public sealed record ForeignDatabasePairInspection(
    ForeignDatabaseInspection Left,
    ForeignDatabaseInspection Right,
    ForeignDatabaseComparison Comparison,
    IReadOnlyDictionary<string, ForeignSourceFingerprint> LeftSource,
    IReadOnlyDictionary<string, ForeignSourceFingerprint> RightSource);

/// <summary>
/// Pairs a byte length with a SHA-256 string; as a record it compares equal only when both values
/// match.
/// </summary>
public sealed record ForeignSourceFingerprint(long Length, string Sha256);

public sealed record ForeignDatabaseInspection(IReadOnlyList<ForeignTableInspection> Tables);

public sealed record ForeignColumnDefinition(
    string Name,
    string DeclaredType,
    bool NotNull,
    int PrimaryKeyOrder,
    int Hidden);

public sealed record ForeignRelationship(
    int Id,
    int Sequence,
    string TargetTable,
    string SourceColumn,
    string TargetColumn);
