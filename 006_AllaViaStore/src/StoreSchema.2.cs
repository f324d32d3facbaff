using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

internal static class StoreSchema
{
    internal static readonly Version MinimumSqliteVersion = new(3, 51, 3);
    internal const int ApplicationId = 0x474B5354;
    internal const int CurrentVersion = 26;
    internal const string GageIdentityTable = "gage_identity";

    /// <summary>
    /// This text is both executed and hashed. Changing it alters the checksum recorded for newly
    /// created files, while existing files keep the hash they were built with.
    /// </summary>
    private const string VersionTwoSql = """
        CREATE TABLE store_capability(
            capability_key TEXT NOT NULL PRIMARY KEY,
            introduced_schema_version INTEGER NOT NULL,
            description TEXT NOT NULL
        ) STRICT;
        INSERT INTO store_capability(capability_key, introduced_schema_version, description)
        VALUES ('append_only_register', 2, 'Canonical append-only register and export contract');
        """;

    private const string InfrastructureVersionOneSql = """
        CREATE TABLE schema_migration(
            schema_version INTEGER NOT NULL PRIMARY KEY,
            migration_name TEXT NOT NULL,
            migration_sha256 TEXT NOT NULL,
            applied_at_utc TEXT NOT NULL,
            actor_windows_sid TEXT NOT NULL,
            actor_display_name TEXT NOT NULL,
            machine_name TEXT NOT NULL
        ) STRICT;
        CREATE TABLE import_batch(
            import_batch_id TEXT NOT NULL PRIMARY KEY,
            source_system TEXT NOT NULL,
            mapping_version TEXT NOT NULL,
            content_sha256 TEXT NOT NULL,
            correlation_id TEXT,
            imported_at_utc TEXT NOT NULL,
            UNIQUE(source_system, content_sha256)
        ) STRICT;
        CREATE TABLE import_source_hash(
            source_hash_id TEXT NOT NULL PRIMARY KEY,
            import_batch_id TEXT NOT NULL REFERENCES import_batch(import_batch_id),
            source_name TEXT NOT NULL,
            sha256 TEXT NOT NULL,
            UNIQUE(import_batch_id, source_name)
        ) STRICT;
        CREATE TABLE action_log(
            command_id TEXT NOT NULL PRIMARY KEY,
            command_type TEXT NOT NULL,
            command_version TEXT NOT NULL,
            occurred_at_utc TEXT NOT NULL,
            actor_windows_sid TEXT NOT NULL,
            actor_display_name TEXT NOT NULL,
            machine_name TEXT NOT NULL,
            import_batch_id TEXT REFERENCES import_batch(import_batch_id),
            outcome TEXT NOT NULL,
            reason TEXT,
            correlation_id TEXT
        ) STRICT;
        CREATE TABLE gage_identity(
            gage_uuid TEXT NOT NULL PRIMARY KEY,
            entity_id TEXT NOT NULL UNIQUE,
            first_seen_command_id TEXT NOT NULL REFERENCES action_log(command_id),
            UNIQUE(entity_id, gage_uuid)
        ) STRICT;
        CREATE TABLE action_target(
            action_target_id TEXT NOT NULL PRIMARY KEY,
            command_id TEXT NOT NULL REFERENCES action_log(command_id),
            target_entity_type TEXT NOT NULL,
            target_entity_id TEXT NOT NULL,
            target_revision_id TEXT
        ) STRICT;
        CREATE TABLE external_identity(
            external_identity_id TEXT NOT NULL PRIMARY KEY,
            source_system TEXT NOT NULL,
            entity_type TEXT NOT NULL,
            external_key TEXT NOT NULL,
            entity_id TEXT NOT NULL,
            first_seen_import_batch_id TEXT NOT NULL REFERENCES import_batch(import_batch_id),
            UNIQUE(source_system, entity_type, external_key)
        ) STRICT;
        """;

    internal static void CreateCurrent(SqliteConnection connection, ActorSnapshot actor)
    {
        CreateAtVersion(connection, actor, CurrentVersion);
    }

    internal static void CreateAtVersion(SqliteConnection connection, ActorSnapshot actor, int version)
    {
        // Version 1 is the smallest value accepted.
        if (version is < 1 or > CurrentVersion)
            throw new ArgumentOutOfRangeException(nameof(version));
        // Every store starts from version 1 and is stepped forward by the same migrations an
        // upgrade uses. A new file at version n therefore carries the same migration history as an
        // upgraded one.
        CreateVersionOne(connection, actor);
        ApplyMigrations(connection, 1, version, actor, "store.create");
    }

    internal static void ApplyMigrations(
        SqliteConnection connection,
        int fromVersion,
        int toVersion,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // fromVersion equal to toVersion is allowed and applies nothing.
        if (fromVersion < 1 || toVersion < fromVersion || toVersion > CurrentVersion)
            throw new ArgumentOutOfRangeException(nameof(toVersion));
        Action<SqliteConnection, ActorSnapshot, string, Action?>[] migrations =
        [
            ApplyVersionTwo, ApplyVersionThree, ApplyVersionFour, ApplyVersionFive, ApplyVersionSix, ApplyVersionSeven, ApplyVersionEight, ApplyVersionNine, ApplyVersionTen,
            ApplyVersionEleven, ApplyVersionTwelve, ApplyVersionThirteen, ApplyVersionFourteen, ApplyVersionFifteen, ApplyVersionSixteen, ApplyVersionSeventeen,
            ApplyVersionEighteen, ApplyVersionNineteen, ApplyVersionTwenty, ApplyVersionTwentyOne, ApplyVersionTwentyTwo, ApplyVersionTwentyThree, ApplyVersionTwentyFour,
            ApplyVersionTwentyFive, ApplyVersionTwentySix,
        ];
        // Entry i applies version i + 2, so versions 2 through 26 need 25 entries. A missing or
        // extra method would shift every later version.
        if (migrations.Length != CurrentVersion - 1)
            throw new InvalidOperationException("The migration sequence does not cover the current schema.");
        // Each version commits in its own transaction, so a failure part way leaves the store at
        // the last committed version. For example, going from 3 to 5 runs migrations[2] (version
        // 4) and then migrations[3] (version 5). The hook is passed only to the last step, so it
        // runs once, just before the final commit.
        for (var version = fromVersion + 1; version <= toVersion; version++)
            migrations[version - 2](connection, actor, commandType, version == toVersion ? beforeCommit : null);
    }

    internal static void CreateVersionOne(SqliteConnection connection, ActorSnapshot actor)
    {
        // This must run before BeginTransaction. It registers the function the protection triggers
        // call, and the WAL journal mode cannot be switched while a transaction is open.
        ConfigureWritable(connection);
        using var transaction = connection.BeginTransaction();
        Execute(connection, transaction, InfrastructureVersionOneSql);
        // The checksum covers the infrastructure SQL, each generated CREATE TABLE in ordinal
        // table-name order, and one marker per protected table. Reordering or rewording any of
        // these changes the hash stored for new files.
        var fingerprint = new StringBuilder(InfrastructureVersionOneSql);
        foreach (var pair in StoreSchemaManifest.TablesAtVersion(1)
            .OrderBy(static pair => pair.Value.Name, StringComparer.Ordinal))
        {
            var sql = BuildCreateTableSql(pair.Key, pair.Value, 1);
            Execute(connection, transaction, sql);
            fingerprint.Append(sql);
        }
        foreach (var table in StoreSchemaManifest.ProtectedTablesAtVersion(1))
        {
            CreateProtectionTriggers(connection, transaction, table);
            fingerprint.Append("protect_insert_update_delete:").Append(table).Append(';');
        }
        // Both header values are written inside the transaction, so they commit together with the
        // first migration row.
        Execute(connection, transaction, $"PRAGMA application_id={ApplicationId}; PRAGMA user_version=1;");
        InsertMigration(connection, transaction, 1, "001_initial_register", fingerprint.ToString(), actor);
        transaction.Commit();
    }


    internal static void ApplyVersionTwo(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        Execute(connection, transaction, VersionTwoSql);
        CreateProtectionTriggers(connection, transaction, "store_capability");
        // The checksum covers the capability SQL plus the same protection marker that version 1
        // appends for each protected table.
        InsertMigration(connection, transaction, 2, "002_capability_manifest", VersionTwoSql + "protect_insert_update_delete:store_capability;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 2 established.", null);
        Execute(connection, transaction, $"PRAGMA user_version={2};");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionThree(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // Single-table steps share one shape: create the table with its columns as of
        // CurrentVersion, protect it, add a capability row, record the migration checksum over the
        // generated SQL, log the action, and set user_version, all in one transaction. As a
        // result, user_version never moves without its migration row.
        var type = typeof(IntervalDeterminationRevision); var table = StoreSchemaManifest.TablesByType[type]; var sql = BuildCreateTableSql(type, table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('gage_record_ui_write', 3, 'Append-only gage record UI writes with cited interval determinations');");
        InsertMigration(connection, transaction, 3, "003_gage_record_ui_write", sql + "protect_insert_update_delete:" + table.Name + ";gage_record_ui_write;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 3 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=3;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionFour(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var type = typeof(GageDetailRevision); var table = StoreSchemaManifest.TablesByType[type]; var sql = BuildCreateTableSql(type, table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('complete_gage_field_coverage', 4, 'Additive gage details plus record projections for plans and history');");
        InsertMigration(connection, transaction, 4, "004_complete_gage_field_coverage", sql + "protect_insert_update_delete:" + table.Name + ";complete_gage_field_coverage;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 4 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=4;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionFive(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction(); var table = StoreSchemaManifest.TablesByType[typeof(CalibrationDetailRevision)]; var sql = BuildCreateTableSql(typeof(CalibrationDetailRevision), table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('calibration_record_edits', 5, 'Typed calibration details and recoverable fix-forward record saves');");
        InsertMigration(connection, transaction, 5, "005_calibration_record_edits", sql + "protect_insert_update_delete:" + table.Name + ";calibration_record_edits;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 5 established.", null); Execute(connection, transaction, "PRAGMA user_version=5;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionSix(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction(); var table = StoreSchemaManifest.TablesByType[typeof(CalibrationWorkflowRevision)]; var sql = BuildCreateTableSql(typeof(CalibrationWorkflowRevision), table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('calibration_lifecycle', 6, 'Atomic calibration availability and completion facts');");
        InsertMigration(connection, transaction, 6, "006_calibration_lifecycle", sql + "protect_insert_update_delete:" + table.Name + ";calibration_lifecycle;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 6 established.", null); Execute(connection, transaction, "PRAGMA user_version=6;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionSeven(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction(); var table = StoreSchemaManifest.TablesByType[typeof(AffectedWorkReviewRevision)]; var sql = BuildCreateTableSql(typeof(AffectedWorkReviewRevision), table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('affected_work_review', 7, 'Reason-aware affected-work assessment and evidence');");
        InsertMigration(connection, transaction, 7, "007_affected_work_review", sql + "protect_insert_update_delete:" + table.Name + ";affected_work_review;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 7 established.", null); Execute(connection, transaction, "PRAGMA user_version=7;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionEight(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var parts = new List<string>();
        // Versions 8 and 10 create every table the manifest first introduces at that version.
        // Their generated SQL, joined with ";", forms the checksum source.
        foreach (var pair in StoreSchemaManifest.TablesAtVersion(8).Where(p => StoreSchemaManifest.IntroducedIn(p.Key) == 8))
        {
            var sql = BuildCreateTableSql(pair.Key, pair.Value, CurrentVersion);
            Execute(connection, transaction, sql);
            CreateProtectionTriggers(connection, transaction, pair.Value.Name);
            parts.Add(sql + "protect_insert_update_delete:" + pair.Value.Name);
        }
        // The new column has no default, so existing rows get NULL. SQLite accepts adding a
        // REFERENCES column on that condition while foreign keys are on.
        Execute(connection, transaction, "ALTER TABLE action_log ADD COLUMN actor_account_revision_id TEXT REFERENCES access_account_revision(revision_id);");
        parts.Add("ALTER TABLE action_log ADD COLUMN actor_account_revision_id TEXT REFERENCES access_account_revision(revision_id);");
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('local_access_approval', 8, 'Optional local identities and action-specific Manager decisions');");
        InsertMigration(connection, transaction, 8, "008_local_access_approval", string.Join(";", parts), actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 8 established.", null); Execute(connection, transaction, "PRAGMA user_version=8;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionNine(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction(); var table = StoreSchemaManifest.TablesByType[typeof(AccessPasswordRules)]; var sql = BuildCreateTableSql(typeof(AccessPasswordRules), table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('shop_password_rules', 9, 'Manager-controlled local password requirements');");
        InsertMigration(connection, transaction, 9, "009_shop_password_rules", sql + "protect_insert_update_delete:" + table.Name + ";shop_password_rules;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 9 established; existing account requirements preserved.", null); Execute(connection, transaction, "PRAGMA user_version=9;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTen(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var parts = new List<string>();
        foreach (var pair in StoreSchemaManifest.TablesAtVersion(10).Where(p => StoreSchemaManifest.IntroducedIn(p.Key) == 10))
        {
            var sql = BuildCreateTableSql(pair.Key, pair.Value, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, pair.Value.Name); parts.Add(sql + "protect_insert_update_delete:" + pair.Value.Name);
        }
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('company_access_recovery', 10, 'Optional company ownership, delegated account administration and offline recovery');");
        InsertMigration(connection, transaction, 10, "010_company_access_recovery", string.Join(";", parts), actor); InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 10 established; existing company access authority preserved.", null); Execute(connection, transaction, "PRAGMA user_version=10;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionEleven(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction(); var table = StoreSchemaManifest.TablesByType[typeof(CalibrationStandardSnapshot)]; var sql = BuildCreateTableSql(typeof(CalibrationStandardSnapshot), table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('calibration_standard_use', 11, 'Recorded standards actually used, independent of required plans and current gage values');");
        InsertMigration(connection, transaction, 11, "011_calibration_standard_use", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 11 established; prior standard-use evidence preserved.", null); Execute(connection, transaction, "PRAGMA user_version=11;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTwelve(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(ReadingLimitEvaluation)];
        var sql = BuildCreateTableSql(typeof(ReadingLimitEvaluation), table, CurrentVersion);
        Execute(connection, transaction, sql);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('reading_limit_evaluation', 12, 'Versioned exact numeric limit comparisons, separate from final calibration decisions');");
        InsertMigration(connection, transaction, 12, "012_reading_limit_evaluation", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 12 established; no historical calculations inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=12;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionThirteen(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(ReadingAttributePair)];
        // The index text is part of sql, so it is both executed and covered by the migration
        // checksum.
        var sql = BuildCreateTableSql(typeof(ReadingAttributePair), table, CurrentVersion) + "CREATE INDEX reading_attribute_pair_reading ON reading_attribute_pair(reading_revision_id, repeat_number);";
        Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('reading_attribute_pairs', 13, 'Explicit before/after attribute observations; original unphased results are preserved');");
        InsertMigration(connection, transaction, 13, "013_reading_attribute_pairs", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 13 established; no historical attribute phases inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=13;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionFourteen(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(CalibrationDateCorrection)];
        var sql = BuildCreateTableSql(typeof(CalibrationDateCorrection), table, CurrentVersion);
        Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('calibration_date_correction', 14, 'Reviewed interval date corrections with original evidence and separate requester/approver attribution');");
        InsertMigration(connection, transaction, 14, "014_calibration_date_correction", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 14 established; historical dates unchanged.", null);
        Execute(connection, transaction, "PRAGMA user_version=14;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionFifteen(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(VerificationCheckRelease)];
        var sql = BuildCreateTableSql(typeof(VerificationCheckRelease), table, CurrentVersion);
        Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('verification_checks', 15, 'Intermediate checks with recorded failure holds and separately reviewed releases');");
        InsertMigration(connection, transaction, 15, "015_verification_checks", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 15 established; no historical checks or releases inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=15;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionSixteen(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(IssuedCalibrationCertificate)];
        // Built at 16, not at the current version. The table therefore gets only the columns up to
        // 16 and the pre-23 unique pair, and version 23 later rebuilds it with the newer shape.
        var sql = BuildCreateTableSql(typeof(IssuedCalibrationCertificate), table, 16); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('issued_calibration_certificates', 16, 'Numbered passing-record certificates with frozen evidence and retained original PDF bytes');");
        InsertMigration(connection, transaction, 16, "016_issued_calibration_certificates", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 16 established; no certificates inferred from existing reports.", null);
        Execute(connection, transaction, "PRAGMA user_version=16;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionSeventeen(SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(CustodyTransaction)];
        // UNIQUE(supersedes_revision_id) lets each revision be superseded at most once, but it
        // ignores NULLs. This partial index adds the other half: at most one root per gage, which
        // keeps each gage's chain linear.
        var sql = BuildCreateTableSql(typeof(CustodyTransaction), table, CurrentVersion) + " CREATE UNIQUE INDEX custody_one_root ON custody_transaction(gage_uuid) WHERE supersedes_revision_id IS NULL;";
        Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('custody_transactions', 17, 'Append-only checkout, service transport, return and latest-entry correction; legacy direction remains unknown');");
        InsertMigration(connection, transaction, 17, "017_custody_transactions", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 17 established; no historical custody state inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=17;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionEighteen(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(UsageRevision)];
        var sql = BuildCreateTableSql(typeof(UsageRevision), table, CurrentVersion)
            + " CREATE UNIQUE INDEX usage_one_root ON usage_revision(gage_uuid) WHERE supersedes_revision_id IS NULL;";
        Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('explicit_usage', 18, 'Explicit usage readings and baselines; no inferred consumption or calendar prediction');");
        InsertMigration(connection, transaction, 18, "018_explicit_usage", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 18 established; no historical usage inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=18;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static string TableName(Type rowType) =>
        StoreSchemaManifest.TablesByType[rowType].Name;

    /// <summary>
    /// Only public instance properties with both a getter and a setter become columns. RevisionId
    /// comes first, and the rest follow metadata-token order. That order is stable from run to run,
    /// which matters because the generated SQL feeds the migration checksums.
    /// </summary>
    internal static IReadOnlyList<PropertyInfo> StoredProperties(Type type) =>
        type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(static property => property.CanRead && property.CanWrite)
            .OrderBy(static property => property.Name == nameof(IRevision.RevisionId) ? 0 : 1)
            .ThenBy(static property => property.MetadataToken)
            .ToArray();

    internal static string ColumnName(PropertyInfo property) => ToSnakeCase(property.Name);

    internal static void ApplyVersionNineteen(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(ShopTemplateRevision)];
        var sql = BuildCreateTableSql(typeof(ShopTemplateRevision), table, CurrentVersion);
        Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('shop_templates', 19, 'Named reusable setups pinned to exact saved gage revisions; no historical facts changed');");
        InsertMigration(connection, transaction, 19, "019_shop_templates", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 19 established; no templates or calibration facts inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=19;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTwenty(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // Added columns carry only a type, never NOT NULL, because SQLite cannot add a NOT NULL
        // column without a default. Existing schedules get NULL in them.
        var columns = StoredProperties(typeof(ScheduleRevision))
            .Where(p => p.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion == 20)
            .Select(p => $"ALTER TABLE schedule_revision ADD COLUMN {Quote(ColumnName(p))} {SqliteType(p)};")
            .ToArray();
        foreach (var statement in columns) Execute(connection, transaction, statement);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('native_scheduling', 20, 'Explicit anchored recurrence and storage pause; legacy rules preserved');");
        InsertMigration(connection, transaction, 20, "020_native_scheduling", string.Join("", columns), actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 20 established; no schedule rules or dates inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=20;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTwentyOne(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // Left nullable and without a default, so existing sequences read as NULL rather than as
        // not retired.
        Execute(connection, transaction, "ALTER TABLE number_sequence_revision ADD COLUMN is_retired INTEGER;");
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('numbering_reconciliation', 21, 'Explicit reconciliation of imported certificate numbering; historical numbers retained');");
        InsertMigration(connection, transaction, 21, "021_numbering_reconciliation", "ALTER TABLE number_sequence_revision ADD COLUMN is_retired INTEGER;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 21 established; no number sequence selected or retired automatically.", null);
        Execute(connection, transaction, "PRAGMA user_version=21;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTwentyTwo(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(ReminderSenderRevision)];
        var sql = BuildCreateTableSql(typeof(ReminderSenderRevision), table, CurrentVersion);
        Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('due_reminder_sender', 22, 'Explicit optional reminder sender designation; no credentials in the database');");
        InsertMigration(connection, transaction, 22, "022_due_reminder_sender", sql + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 22 established; no reminders enabled or credentials added.", null);
        Execute(connection, transaction, "PRAGMA user_version=22;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTwentyThree(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        Execute(connection, null, "PRAGMA foreign_keys=OFF;");
        try
        {
        using var transaction = connection.BeginTransaction();
        var table = StoreSchemaManifest.TablesByType[typeof(IssuedCalibrationCertificate)];
        var sql = BuildCreateTableSql(typeof(IssuedCalibrationCertificate), table, CurrentVersion);
        const string Stage = "certificate_schema23_stage";
        // Renaming works by text replacement. It depends on BuildCreateTableSql emitting exactly
        // "CREATE TABLE " followed by the quoted name. The self-reference for
        // supersedes_revision_id still names the original table, and it resolves to the staged
        // copy once that copy is renamed.
        Execute(connection, transaction, sql.Replace("CREATE TABLE " + Quote(table.Name), "CREATE TABLE " + Quote(Stage), StringComparison.Ordinal));
        // Only columns that existed before 23 are copied, plus command_id, which is not a
        // property. Columns introduced at 23 stay NULL for every existing certificate.
        var properties = string.Join(",", StoredProperties(typeof(IssuedCalibrationCertificate))
            .Where(static property => (property.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion ?? 1) < 23)
            .Select(property => Quote(ColumnName(property))).Append("command_id"));
        Execute(connection, transaction, $"INSERT INTO {Quote(Stage)} ({properties}) SELECT {properties} FROM {Quote(table.Name)};");
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            // EXCEPT runs in both directions, so a row that is missing, extra or altered in either
            // table fails the check. revision_id is a primary key in both tables, so set
            // difference compares row for row. EXCEPT also treats values of different storage
            // classes as distinct, so a cell converted from 1 to '1' counts as changed.
            command.CommandText = $"SELECT EXISTS(SELECT {properties} FROM {Quote(table.Name)} EXCEPT SELECT {properties} FROM {Quote(Stage)}) "
                + $"OR EXISTS(SELECT {properties} FROM {Quote(Stage)} EXCEPT SELECT {properties} FROM {Quote(table.Name)});";
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new StoreIntegrityException("Certificate migration did not preserve every original cell.");
        }
        // The original is dropped only after the copy has been verified. Microsoft.Data.Sqlite
        // runs both statements of this batch in order, inside the transaction.
        Execute(connection, transaction, $"DROP TABLE {Quote(table.Name)}; ALTER TABLE {Quote(Stage)} RENAME TO {Quote(table.Name)};");
        // DROP TABLE removed the original's triggers, and the staged table had none, so
        // append-only protection is put back here, after the bulk copy.
        CreateProtectionTriggers(connection, transaction, table.Name);
        var dispositionTable = StoreSchemaManifest.TablesByType[typeof(CertificateDisposition)];
        var dispositionSql = BuildCreateTableSql(typeof(CertificateDisposition), dispositionTable, CurrentVersion);
        Execute(connection, transaction, dispositionSql);
        CreateProtectionTriggers(connection, transaction, dispositionTable.Name);
        Execute(connection, transaction, """
            CREATE UNIQUE INDEX certificate_one_original ON issued_calibration_certificate(calibration_revision_id) WHERE replaces_certificate_id IS NULL;
            CREATE UNIQUE INDEX certificate_one_disposition_kind ON certificate_disposition(certificate_id, kind);
            """);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('certificate_dispositions', 23, 'Explicit withdrawal and linked replacement; original PDFs, numbers and evidence retained');");
        InsertMigration(connection, transaction, 23, "023_certificate_dispositions", sql + dispositionSql + "CREATE UNIQUE INDEX certificate_one_original ON issued_calibration_certificate(calibration_revision_id) WHERE replaces_certificate_id IS NULL;\nCREATE UNIQUE INDEX certificate_one_disposition_kind ON certificate_disposition(certificate_id, kind);", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 23 established; no withdrawal or replacement relationships inferred.", null);
        Execute(connection, transaction, $"PRAGMA user_version=23;");
        // This runs inside the transaction. Any exception leaves the rebuild uncommitted, so
        // disposal rolls it back.
        StoreFileValidation.ValidateFull(connection, transaction);
        beforeCommit?.Invoke(); transaction.Commit();
        }
        finally
        {
            // This runs on every exit path, including a failed integrity check, so the connection
            // never stays usable with foreign keys off.
            Execute(connection, null, "PRAGMA foreign_keys=ON;");
        }
    }

    internal static void ApplyVersionTwentyFour(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // The reference is deferred, so it is checked at commit rather than per statement.
        Execute(connection, transaction, "ALTER TABLE gage_revision ADD COLUMN restricted_use_approval_revision_id TEXT REFERENCES manager_approval_request(revision_id) DEFERRABLE INITIALLY DEFERRED;");
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('restricted_use_release', 24, 'Explicit reviewed range tied to a saved release; original calibration results retained');");
        InsertMigration(connection, transaction, 24, "024_restricted_use_release", "ALTER TABLE gage_revision ADD COLUMN restricted_use_approval_revision_id TEXT REFERENCES manager_approval_request(revision_id) DEFERRABLE INITIALLY DEFERRED;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 24 established; no restricted-use releases inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=24;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTwentyFive(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var type = typeof(SavedTermChange); var table = StoreSchemaManifest.TablesByType[type]; var sql = BuildCreateTableSql(type, table, CurrentVersion); Execute(connection, transaction, sql); CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('saved_term_changes', 25, 'Explicit name edits and identity merges; original references retained');");
        InsertMigration(connection, transaction, 25, "025_saved_term_changes", sql, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 25 established; no names changed or merged automatically.", null); Execute(connection, transaction, "PRAGMA user_version=25;"); beforeCommit?.Invoke(); transaction.Commit();
    }

    internal static void ApplyVersionTwentySix(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        Execute(connection, null, "PRAGMA foreign_keys=OFF;");
        try
        {
        using var transaction = connection.BeginTransaction();
        // Building at CurrentVersion leaves effective_date nullable, whereas earlier builds made
        // it NOT NULL. Rebuilding the table is what lifts that constraint for existing stores.
        var type = typeof(ProcedureRevision); var table = StoreSchemaManifest.TablesByType[type]; var sql = BuildCreateTableSql(type, table, CurrentVersion);
        const string Stage = "procedure_schema26_stage";
        Execute(connection, transaction, sql.Replace("CREATE TABLE " + Quote(table.Name), "CREATE TABLE " + Quote(Stage), StringComparison.Ordinal));
        // Unlike version 23, every current column is copied. The rebuild changes the column
        // definitions, not the set of columns.
        var properties = string.Join(",", StoredProperties(type).Select(p => Quote(ColumnName(p))).Append("command_id"));
        Execute(connection, transaction, $"INSERT INTO {Quote(Stage)} ({properties}) SELECT {properties} FROM {Quote(table.Name)};");
        using (var command = connection.CreateCommand()) {
            command.Transaction = transaction;
            command.CommandText = $"SELECT EXISTS(SELECT {properties} FROM {Quote(table.Name)} EXCEPT SELECT {properties} FROM {Quote(Stage)}) "
                + $"OR EXISTS(SELECT {properties} FROM {Quote(Stage)} EXCEPT SELECT {properties} FROM {Quote(table.Name)});";
            if (Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new StoreIntegrityException("Instruction migration did not preserve every original cell.");
        }
        Execute(connection, transaction, $"DROP TABLE {Quote(table.Name)}; ALTER TABLE {Quote(Stage)} RENAME TO {Quote(table.Name)};");
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('undated_imported_instructions', 26, 'Retain imported instruction text and unknown source dates without inventing history');");
        // CurrentVersion is 26 here, the same number written to user_version below.
        InsertMigration(connection, transaction, CurrentVersion, "026_undated_imported_instructions", sql, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 26 established; existing instruction dates and content unchanged.", null); Execute(connection, transaction, "PRAGMA user_version=26;");
        StoreFileValidation.ValidateFull(connection, transaction); beforeCommit?.Invoke(); transaction.Commit();
        }
        finally { Execute(connection, null, "PRAGMA foreign_keys=ON;"); }
    }

    internal static void ConfigureWritable(SqliteConnection connection)
    {
        // The protection triggers call this function on every insert. A connection that has not
        // registered it, such as one set up by ConfigureReadOnly, fails any insert into a
        // protected table. Every writing connection must call ConfigureWritable first.
        connection.CreateFunction("allavia_write_authorized", static () => 1L, isDeterministic: true);
        Execute(connection, null, "PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;");
        EnsureSqliteVersion(connection);
    }

    internal static void ConfigureReadOnly(SqliteConnection connection)
    {
        Execute(connection, null, "PRAGMA foreign_keys=ON; PRAGMA query_only=ON; PRAGMA busy_timeout=5000;");
        EnsureSqliteVersion(connection);
    }

    internal static void EnsureSqliteVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT sqlite_version();";
        // "3.51.3" parses with Revision -1, which equals MinimumSqliteVersion. A four-part version
        // string compares as newer.
        var version = Version.Parse(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture)!);
        if (version < MinimumSqliteVersion)
            throw new InvalidStoreFileException($"Bundled SQLite {version} is older than required {MinimumSqliteVersion}.", null);
    }

    internal static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    internal static string InsertAction(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ActorSnapshot actor,
        string commandType,
        string commandVersion,
        string? importBatchId,
        string outcome,
        string? reason,
        string? correlationId,
        string? commandId = null)
    {
        // A caller may supply its own id, so the action row can be matched to rows written in the
        // same transaction.
        commandId ??= Guid.NewGuid().ToString("D");
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO action_log(
                command_id, command_type, command_version, occurred_at_utc,
                actor_windows_sid, actor_display_name, machine_name,
                import_batch_id, outcome, reason, correlation_id)
            VALUES ($id, $type, $version, $at, $sid, $display, $machine, $batch, $outcome, $reason, $correlation);
            """;
        command.Parameters.AddWithValue("$id", commandId);
        command.Parameters.AddWithValue("$type", commandType);
        command.Parameters.AddWithValue("$version", commandVersion);
        // The round-trip format of a UTC time always has the same width and the same +00:00
        // offset, so text order matches time order.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$sid", actor.WindowsSid);
        command.Parameters.AddWithValue("$display", actor.DisplayName);
        command.Parameters.AddWithValue("$machine", actor.MachineName);
        // DBNull binds SQL NULL for an absent batch, reason or correlation.
        command.Parameters.AddWithValue("$batch", (object?)importBatchId ?? DBNull.Value);
        command.Parameters.AddWithValue("$outcome", outcome);
        command.Parameters.AddWithValue("$reason", (object?)reason ?? DBNull.Value);
        command.Parameters.AddWithValue("$correlation", (object?)correlationId ?? DBNull.Value);
        // actor_account_revision_id exists only from version 8. It is named in the statement only
        // when there is a value, so an actor without an account revision can be logged at any
        // version.
        if (actor.AccountRevisionId is not null)
        {
            // Both replacements match the exact text of the statement above. Editing that text
            // without updating these strings would leave the column out silently.
            command.CommandText = command.CommandText
                .Replace("import_batch_id, outcome, reason, correlation_id)", "import_batch_id, outcome, reason, correlation_id, actor_account_revision_id)", StringComparison.Ordinal)
                .Replace("$batch, $outcome, $reason, $correlation);", "$batch, $outcome, $reason, $correlation, $account);", StringComparison.Ordinal);
            command.Parameters.AddWithValue("$account", actor.AccountRevisionId);
        }
        command.ExecuteNonQuery();
        return commandId;
    }

    private static string BuildCreateTableSql(Type type, StoreTableAttribute table, int version = CurrentVersion)
    {
        var columns = new List<string>();
        // A property without StoreIntroducedIn counts as version 1. Properties introduced after
        // the requested version are left out of the table.
        var properties = StoredProperties(type).Where(p => (p.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion ?? 1) <= version).ToArray();
        foreach (var property in properties)
        {
            var column = Quote(ColumnName(property)) + " " + SqliteType(property);
            if (property.Name == nameof(IRevision.RevisionId))
                column += " NOT NULL PRIMARY KEY";
            else if (IsRequired(property)
                || (type == typeof(ProcedureRevision) && property.Name == nameof(ProcedureRevision.EffectiveDate) && version < CurrentVersion))
                column += " NOT NULL";
            columns.Add(column);
        }
        // Every row table gets these three entries. Each row type must therefore expose
        // SupersedesRevisionId, or the CREATE TABLE fails on the unknown column.
        columns.Add("command_id TEXT NOT NULL REFERENCES action_log(command_id)");
        // Deferred, so a batch may insert a row and the row it supersedes in either order before
        // commit.
        columns.Add("FOREIGN KEY(supersedes_revision_id) REFERENCES " + Quote(table.Name) + "(revision_id) DEFERRABLE INITIALLY DEFERRED");
        columns.Add("UNIQUE(supersedes_revision_id)");
        foreach (var property in properties)
        {
            if (property.GetCustomAttribute<StoreReferenceAttribute>() is { } reference)
            {
                columns.Add($"FOREIGN KEY({Quote(ColumnName(property))}) REFERENCES {Quote(ReferenceTable(reference))}({Quote(reference.TargetColumn)}) DEFERRABLE INITIALLY DEFERRED");
            }
        }
        foreach (var reference in type.GetCustomAttributes<StoreCompositeReferenceAttribute>())
        {
            // An empty or mismatched column list is rejected before any SQL is produced.
            if (reference.LocalProperties.Length == 0 || reference.LocalProperties.Length != reference.TargetColumns.Length)
                throw new InvalidOperationException($"Composite reference on {type.Name} has mismatched columns.");
            var localColumns = reference.LocalProperties.Select(propertyName =>
                ColumnName(type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)
                    ?? throw new InvalidOperationException($"Composite reference property {type.Name}.{propertyName} does not exist."))).ToArray();
            columns.Add($"FOREIGN KEY({string.Join(",", localColumns.Select(Quote))}) REFERENCES {Quote(reference.TargetTable)}({string.Join(",", reference.TargetColumns.Select(Quote))}) DEFERRABLE INITIALLY DEFERRED");
        }
        // Before 23, calibration_revision_id and certificate_number_revision_id are each unique on
        // their own. From 23 on, the manifest's unique list applies, and a partial index allows
        // one original certificate per calibration with replacements alongside it.
        var uniques = type == typeof(IssuedCalibrationCertificate) && version < 23 ? new[] { "calibration_revision_id", "certificate_number_revision_id" } : table.UniqueColumns;
        foreach (var unique in uniques)
        {
            // A unique column is constrained only if it already exists at this version, so
            // manifest entries for later columns are skipped.
            if (properties.Any(p => ColumnName(p) == unique)) columns.Add("UNIQUE(" + Quote(unique) + ")");
        }
        if (type == typeof(CertificateDisposition))
            columns.Add("CHECK((kind='withdraw' AND replacement_certificate_id IS NULL) OR (kind='replace' AND replacement_certificate_id IS NOT NULL))");
        if (type == typeof(SavedTermChange)) {
            // Term changes are never superseded; each edit or merge stands as its own row.
            columns.Add("CHECK(operation IN ('edit','merge') AND supersedes_revision_id IS NULL)");
            // Exactly one of the person, organization or place pairs is set, with both sides
            // filled and the other two pairs empty.
            columns.Add("CHECK((from_person_revision_id IS NOT NULL AND to_person_revision_id IS NOT NULL AND from_organization_revision_id IS NULL AND to_organization_revision_id IS NULL AND from_place_revision_id IS NULL AND to_place_revision_id IS NULL) OR (from_organization_revision_id IS NOT NULL AND to_organization_revision_id IS NOT NULL AND from_person_revision_id IS NULL AND to_person_revision_id IS NULL AND from_place_revision_id IS NULL AND to_place_revision_id IS NULL) OR (from_place_revision_id IS NOT NULL AND to_place_revision_id IS NOT NULL AND from_person_revision_id IS NULL AND to_person_revision_id IS NULL AND from_organization_revision_id IS NULL AND to_organization_revision_id IS NULL))");
        }
        // STRICT makes SQLite reject values that do not match the declared column type instead of
        // storing them as given.
        return $"CREATE TABLE {Quote(table.Name)}({string.Join(",", columns)}) STRICT;";
    }

    private static string ReferenceTable(StoreReferenceAttribute reference) =>
        reference.TargetTable ?? TableName(reference.TargetType ?? throw new InvalidOperationException("A store reference has no target table or type."));

    private static string SqliteType(PropertyInfo property)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        // Nullable value types are unwrapped first. Only bool, int, long and enums marked
        // StoreAsInteger become INTEGER. Other enums, strings, dates and decimals are stored as
        // TEXT, and byte arrays as BLOB.
        return type == typeof(byte[]) ? "BLOB"
            : type == typeof(bool) || type == typeof(int) || type == typeof(long)
                || (type.IsEnum && property.GetCustomAttribute<StoreAsIntegerAttribute>() is not null) ? "INTEGER"
            : "TEXT";
    }

    /// <summary>
    /// Non-nullable value types are always NOT NULL. A reference-type property such as string is
    /// nullable in SQL unless it carries one of the two attributes, whatever its C# nullability
    /// annotation.
    /// </summary>
    private static bool IsRequired(PropertyInfo property) =>
        property.GetCustomAttribute<StoreRequiredAttribute>() is not null
        || property.GetCustomAttribute<System.Runtime.CompilerServices.RequiredMemberAttribute>() is not null
        || (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) is null);

    /// <summary>
    /// Inserts pass only when the writer function returns 1, while updates and deletes always
    /// abort. Rows are changed by appending a superseding revision. The version 23 and 26 rebuilds
    /// drop the table rather than delete rows, so these triggers do not stop them.
    /// </summary>
    private static void CreateProtectionTriggers(SqliteConnection connection, SqliteTransaction? transaction, string table) =>
        Execute(connection, transaction, $"""
            CREATE TRIGGER {Quote("protect_insert_" + table)} BEFORE INSERT ON {Quote(table)}
            WHEN allavia_write_authorized() != 1
            BEGIN SELECT RAISE(ABORT, 'StoreWriter is the only insert path'); END;
            CREATE TRIGGER {Quote("protect_update_" + table)} BEFORE UPDATE ON {Quote(table)}
            BEGIN SELECT RAISE(ABORT, 'append-only table'); END;
            CREATE TRIGGER {Quote("protect_delete_" + table)} BEFORE DELETE ON {Quote(table)}
            BEGIN SELECT RAISE(ABORT, 'append-only table'); END;
            """);

    private static void InsertMigration(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int version,
        string name,
        string checksumSource,
        ActorSnapshot actor)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO schema_migration(
                schema_version, migration_name, migration_sha256, applied_at_utc,
                actor_windows_sid, actor_display_name, machine_name)
            VALUES ($version, $name, $hash, $at, $sid, $display, $machine);
            """;
        command.Parameters.AddWithValue("$version", version);
        command.Parameters.AddWithValue("$name", name);
        // The checksum is the SHA-256 of the UTF-8 source text, stored as 64 uppercase hex
        // characters.
        command.Parameters.AddWithValue("$hash", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(checksumSource))));
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$sid", actor.WindowsSid);
        command.Parameters.AddWithValue("$display", actor.DisplayName);
        command.Parameters.AddWithValue("$machine", actor.MachineName);
        command.ExecuteNonQuery();
    }

    private static string ToSnakeCase(string value)
    {
        var builder = new StringBuilder(value.Length + 8);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            // An underscore goes before a capital that follows a lowercase letter, or that starts
            // a new word after an acronym. For example, "SupersedesRevisionId" becomes
            // "supersedes_revision_id", "PDFBytes" becomes "pdf_bytes", and "Sha256Hex" becomes
            // "sha256_hex".
            if (index > 0 && char.IsUpper(character) && (char.IsLower(value[index - 1]) || index + 1 < value.Length && char.IsLower(value[index + 1])))
                builder.Append('_');
            builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }

    /// <summary>
    /// Embedded double quotes are doubled, so the name always stays a single identifier.
    /// </summary>
    private static string Quote(string identifier) =>
        "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
