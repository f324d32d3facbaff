using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed record ExportBundleRecoveryResult(
    string DatabasePath,
    int SchemaVersion,
    IReadOnlyDictionary<string, long> RestoredRows,
    bool FileChecksumsVerified,
    string ManifestSha256,
    string RecoveryCommandId)
{
    /// <summary>
    /// Defaults to SchemaVersion, so a result that never sets it reports no migration.
    /// </summary>
    public int SourceSchemaVersion { get; init; } = SchemaVersion;

    /// <summary>
    /// A source schema newer than SchemaVersion also yields false.
    /// </summary>
    public bool Migrated => SourceSchemaVersion < SchemaVersion;
}
