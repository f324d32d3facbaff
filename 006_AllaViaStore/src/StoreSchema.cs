using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Stateless and static: every method works only through the connection and transaction it is
/// given. Row shape comes from reflection over the row types plus the StoreSchemaManifest lookups.
/// </summary>
internal static class StoreSchema
{
    internal const int ApplicationId = 1196118868;
    /// <summary>
    /// The highest version that ApplyMigrations accepts. It must equal the number of entries in the
    /// migrations array plus one, because version 1 has no entry there.
    /// </summary>
    internal const int CurrentVersion = 33;
    /// <summary>
    /// Matches the gage_identity table name hard-coded in InfrastructureVersionOneSql.
    /// </summary>
    internal const string GageIdentityTable = "gage_identity";
    /// <summary>
    /// Compared part by part by EnsureSqliteVersion. For example, a reported 3.51.2 is rejected,
    /// while 3.51.3 and 3.52.0 are accepted.
    /// </summary>
    internal static readonly Version MinimumSqliteVersion = new(3, 51, 3);

    /// <summary>
    /// Runs as one multi-statement command and also forms the start of the version-2 checksum
    /// source. Editing this text changes the hash stored for stores created afterwards, not for
    /// stores that already exist.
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
    /// <summary>
    /// Infrastructure tables are written by hand rather than derived from row types, so they never
    /// get the revision columns or triggers that BuildCreateTableSql adds. schema_migration and
    /// action_log must exist before any migration runs, because every later step inserts into both.
    /// </summary>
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

    /// <summary>
    /// Builds a brand-new store straight to CurrentVersion by running every migration in turn,
    /// rather than through a separate shortcut schema.
    /// </summary>
    internal static void CreateCurrent(SqliteConnection connection, ActorSnapshot actor) =>
        CreateAtVersion(connection, actor, CurrentVersion);

    /// <summary>
    /// Accepts a target from 1 to CurrentVersion. A target of 5, for example, creates version 1 and
    /// then applies versions 2, 3, 4 and 5. A target of 1 stops after the base tables, because
    /// ApplyMigrations then has an empty loop.
    /// </summary>
    internal static void CreateAtVersion(SqliteConnection connection, ActorSnapshot actor, int version)
    {
        if (version < 1 || version > CurrentVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        // Commits on its own before any migration starts. If a later step fails, the file is left
        // at the last committed version, not empty.
        CreateVersionOne(connection, actor);
        // All creation steps are logged in action_log under the command type "store.create". An
        // upgrade can pass its own command type instead.
        ApplyMigrations(connection, 1, version, actor, "store.create");
    }

    /// <summary>
    /// Moves a store from fromVersion to toVersion with one transaction per version. beforeCommit
    /// runs only inside the final step's transaction, so by the time it fires every earlier step is
    /// already committed.
    /// </summary>
    internal static void ApplyMigrations(
        SqliteConnection connection,
        int fromVersion,
        int toVersion,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // fromVersion equal to toVersion is allowed and does nothing. A range that reaches past
        // CurrentVersion or goes backwards throws before any step runs.
        if (fromVersion < 1 || toVersion < fromVersion || toVersion > CurrentVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(toVersion));
        }
        // The position in this array fixes the version: entry i applies version i + 2. Inserting
        // or reordering entries would apply the wrong step to a stored user_version.
        Action<SqliteConnection, ActorSnapshot, string, Action?>[] migrations =
        [
            ApplyVersionTwo,
            ApplyVersionThree,
            ApplyVersionFour,
            ApplyVersionFive,
            ApplyVersionSix,
            ApplyVersionSeven,
            ApplyVersionEight,
            ApplyVersionNine,
            ApplyVersionTen,
            ApplyVersionEleven,
            ApplyVersionTwelve,
            ApplyVersionThirteen,
            ApplyVersionFourteen,
            ApplyVersionFifteen,
            ApplyVersionSixteen,
            ApplyVersionSeventeen,
            ApplyVersionEighteen,
            ApplyVersionNineteen,
            ApplyVersionTwenty,
            ApplyVersionTwentyOne,
            ApplyVersionTwentyTwo,
            ApplyVersionTwentyThree,
            ApplyVersionTwentyFour,
            ApplyVersionTwentyFive,
            ApplyVersionTwentySix,
            ApplyVersionTwentySeven,
            ApplyVersionTwentyEight,
            ApplyVersionTwentyNine,
            ApplyVersionThirty,
            ApplyVersionThirtyOne,
            ApplyVersionThirtyTwo,
            ApplyVersionThirtyThree,
        ];
        // Catches an array that has fallen out of step with CurrentVersion. It throws before a
        // single migration runs, instead of failing partway through.
        if (migrations.Length != CurrentVersion - 1)
        {
            throw new InvalidOperationException("The migration sequence does not cover the current schema.");
        }
        // Targets start one above the current version. For example, going from 20 to 23 calls
        // entries 19, 20 and 21, which are versions 21, 22 and 23.
        for (int target = fromVersion + 1; target <= toVersion; target++)
        {
            // Each step receives null for beforeCommit except the last one. An exception raised by
            // the hook therefore rolls back only the final version.
            migrations[target - 2](
                connection,
                actor,
                commandType,
                target == toVersion ? beforeCommit : null);
        }
    }

    /// <summary>
    /// Adds a currency column to shop_revision. The DEFAULT fills existing rows with 'USD', and the
    /// CHECK limits new values to the six listed codes.
    /// </summary>
    internal static void ApplyVersionThirtyThree(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // The using declaration disposes the transaction at method exit. If Commit was never
        // reached because a statement or beforeCommit threw, every write in this step is
        // discarded.
        using var transaction = connection.BeginTransaction();
        Execute(connection, transaction,
            "ALTER TABLE shop_revision ADD COLUMN currency_code TEXT NOT NULL DEFAULT 'USD' CHECK (currency_code IN ('USD','CAD','EUR','GBP','MXN','AUD'));");
        // store_capability has insert triggers since version 2. This insert succeeds only on a
        // connection where ConfigureWritable registered allavia_write_authorized.
        Execute(connection, transaction,
            "INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('shop_currency_code', 33, 'Shop currency for purchase costs');");
        // The stored hash covers only the ALTER statement, not the capability insert. The version
        // number comes from CurrentVersion rather than a literal.
        InsertMigration(connection, transaction, CurrentVersion, "033_shop_currency_code",
            "ALTER TABLE shop_revision ADD COLUMN currency_code TEXT NOT NULL DEFAULT 'USD' CHECK (currency_code IN ('USD','CAD','EUR','GBP','MXN','AUD'));", actor);
        // Version "1" is the command version written to action_log. Outcome and reason describe
        // this schema step, and there is no import batch or correlation id.
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 33 established. Shop currency defaults to USD.", null);
        // user_version is set inside the same transaction, so it moves only if the schema change
        // commits with it.
        Execute(connection, transaction, "PRAGMA user_version=33;");
        // Called after every write of the step and before Commit. The caller can inspect or add to
        // the transaction, or throw to cancel the step.
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    // Version 32 is a neutral current-temperature default added beside retained
    // snapshots. New observations enter in this unit; history is never converted
    // or reinterpreted.
    internal static void ApplyVersionThirtyTwo(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // One transaction covers the column, the capability row, the migration row, the action
        // entry and the version stamp.
        using var transaction = connection.BeginTransaction();
        // The ALTER and the capability insert go in one multi-statement command. The DEFAULT 'C'
        // assigns that unit to every existing shop_revision row.
        Execute(connection, transaction, """
            ALTER TABLE shop_revision ADD COLUMN temperature_unit TEXT NOT NULL DEFAULT 'C' CHECK (temperature_unit IN ('C','F'));
            INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('shop_temperature_unit', 32, 'Default unit for new temperature observations');
            """);
        // Only the ALTER text feeds the checksum. A change to the capability wording would not
        // alter the stored hash.
        InsertMigration(connection, transaction, 32, "032_shop_temperature_unit",
            """
            ALTER TABLE shop_revision ADD COLUMN temperature_unit TEXT NOT NULL DEFAULT 'C' CHECK (temperature_unit IN ('C','F'));
            """, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 32 established. Existing temperature readings retain their original units.", null);
        // After this commit, user_version reads 32. ApplyMigrations relies on that value to know
        // where to resume.
        Execute(connection, transaction, "PRAGMA user_version=32;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    // Version 31 stores only the already-computed original due date used to
    // move a later current due date during a pause. The schedule rules, history
    // and every prior value remain untouched.
    internal static void ApplyVersionThirtyOne(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // The step adds a single nullable column, so existing schedule rows read NULL for it.
        using var transaction = connection.BeginTransaction();
        Execute(connection, transaction, """
            ALTER TABLE schedule_revision ADD COLUMN paused_due_date TEXT;
            INSERT INTO store_capability(capability_key, introduced_schema_version, description) VALUES ('storage_pause_due_snapshot', 31, 'Original due date captured when storage pause starts');
            """);
        // The checksum source repeats only the ALTER statement from the command above, without the
        // capability insert.
        InsertMigration(connection, transaction, 31, "031_storage_pause_due_snapshot",
            """
            ALTER TABLE schedule_revision ADD COLUMN paused_due_date TEXT;
            """, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 31 established; existing schedule history unchanged.", null);
        // Stamped last among the writes so that a failure in any earlier statement leaves
        // user_version at 30.
        Execute(connection, transaction, "PRAGMA user_version=31;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    // Version 30 adds optional company facts. Existing rows and issued
    // certificate revisions are preserved; unknown fields stay NULL.
    internal static void ApplyVersionThirty(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // Which columns are added depends on reflection over ShopRevision at run time, not on
        // fixed SQL text.
        using var transaction = connection.BeginTransaction();
        // Picks properties marked as introduced in version 30. Each one becomes an ALTER with its
        // mapped type and no NOT NULL, so existing shop rows hold NULL in every new column. The
        // order follows StoredProperties, which puts RevisionId first and then follows metadata
        // order.
        var statements = StoredProperties(typeof(ShopRevision))
            .Where(p => p.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion == 30)
            .Select(p => $"ALTER TABLE shop_revision ADD COLUMN {Quote(ColumnName(p))} {SqliteType(p)};")
            .ToArray();
        // Each ALTER runs as a separate command, one column at a time.
        foreach (string sql in statements)
        {
            Execute(connection, transaction, sql);
        }
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('company_contact_details', 30, 'Optional company contact and postal details in versioned report settings');
            """);
        // The hash is taken over the joined ALTER statements. Adding or removing a version-30
        // marker on ShopRevision therefore changes the hash that new stores record.
        InsertMigration(connection, transaction, 30, "030_company_contact_details",
            string.Concat(statements), actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted",
            "Schema version 30 established; existing company contact fields are blank and issued certificates unchanged.", null);
        Execute(connection, transaction, "PRAGMA user_version=30;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    // Version 29 records only append-only gage-to-barcode assignments. The
    // recorded code text is never normalized or rewritten, and old versions stay
    // visible even when a code is later reassigned or deactivated.
    internal static void ApplyVersionTwentyNine(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // Creates the scan-code table as one unit with its triggers, capability row and log
        // entries.
        using var transaction = connection.BeginTransaction();
        Type type = typeof(ScanCodeRevision);
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[type];
        // Built with the column set as of version 29. Properties marked with a later version are
        // left out, and a later migration would have to add them.
        string create = BuildCreateTableSql(type, table, schemaVersion: 29);
        Execute(connection, transaction, create);
        // Triggers must be created after the table exists. From then on, updates and deletes on it
        // always abort.
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('scan_codes', 29, 'Employee badge and job barcode mappings with retained versions');
            """);
        // The checksum source is the CREATE TABLE text only, with no trigger marker. Earlier
        // versions append one.
        InsertMigration(connection, transaction, 29, "029_scan_codes", create, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 29 established; existing custody and kits unchanged.", null);
        Execute(connection, transaction, "PRAGMA user_version=29;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    // Version 28 stores only append-only set membership. No gage facts, custody
    // rows or existing users are changed by the migration.
    internal static void ApplyVersionTwentyEight(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // Both kit tables are created in the same transaction, so a store never ends up with only
        // one of them.
        using var transaction = connection.BeginTransaction();
        var sql = new StringBuilder();
        // Creation order is fixed by this array. Foreign keys that BuildCreateTableSql emits are
        // DEFERRABLE INITIALLY DEFERRED, so they are checked at commit rather than at each insert.
        foreach (Type type in new[] { typeof(ToolKitRevision), typeof(ToolKitMember) })
        {
            StoreTableAttribute table = StoreSchemaManifest.TablesByType[type];
            string create = BuildCreateTableSql(type, table, schemaVersion: 28);
            Execute(connection, transaction, create);
            CreateProtectionTriggers(connection, transaction, table.Name);
            // The two CREATE statements are appended back to back, without a separator, to form
            // the checksum source.
            sql.Append(create);
        }
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('tool_kits', 28, 'Saved kit membership with stable gage identities and retained versions');
            """);
        InsertMigration(connection, transaction, 28, "028_tool_kits", sql.ToString(), actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 28 established; existing gages and custody unchanged.", null);
        Execute(connection, transaction, "PRAGMA user_version=28;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    /// <summary>
    /// Builds version 1. Unlike the later steps it writes no action_log row, and it has no
    /// beforeCommit hook.
    /// </summary>
    internal static void CreateVersionOne(SqliteConnection connection, ActorSnapshot actor)
    {
        ConfigureWritable(connection);
        using var transaction = connection.BeginTransaction();
        // The infrastructure SQL seeds the checksum source, and each generated CREATE TABLE is
        // appended after it.
        Execute(connection, transaction, InfrastructureVersionOneSql);
        var sql = new StringBuilder(InfrastructureVersionOneSql);

        // Ordinal ordering by table name makes both the creation order and the checksum text the
        // same on every run, whatever order the manifest returns.
        foreach (var definition in StoreSchemaManifest.TablesAtVersion(1)
            .OrderBy(pair => pair.Value.Name, StringComparer.Ordinal))
        {
            string tableSql = BuildCreateTableSql(definition.Key, definition.Value, schemaVersion: 1);
            Execute(connection, transaction, tableSql);
            sql.Append(tableSql);
        }

        // The checksum records a short marker for each protected table rather than the trigger
        // SQL. Changing the trigger body would not change this hash.
        foreach (string table in StoreSchemaManifest.ProtectedTablesAtVersion(1))
        {
            CreateProtectionTriggers(connection, transaction, table);
            sql.Append("protect_insert_update_delete:").Append(table).Append(';');
        }

        Execute(connection, transaction, $"PRAGMA application_id={ApplicationId}; PRAGMA user_version=1;");
        // Version 1 is logged in schema_migration only. The first action_log row comes from
        // version 2.
        InsertMigration(connection, transaction, 1, "001_initial_register", sql.ToString(), actor);
        transaction.Commit();
    }

    internal static void ApplyVersionTwo(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // Every later ApplyVersionN follows the same shape: begin, make the schema change, add a
        // capability row, add a migration row, add an action entry, set user_version, run the
        // hook, commit.
        using var transaction = connection.BeginTransaction();
        // Creates store_capability and its first row together. The seed insert runs before
        // triggers exist on the table.
        Execute(connection, transaction, VersionTwoSql);
        // From here on, store_capability rejects updates and deletes. Inserts go through only when
        // allavia_write_authorized returns 1.
        CreateProtectionTriggers(connection, transaction, "store_capability");
        // The checksum source is the SQL plus a protection marker in the same form that
        // CreateVersionOne uses.
        InsertMigration(connection, transaction, 2, "002_capability_manifest",
            VersionTwoSql + "protect_insert_update_delete:store_capability;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 2 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=2;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionThree(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // Versions 3 through 27 that create a table differ mainly in the row type, the schema
        // version passed to BuildCreateTableSql and the capability text.
        using var transaction = connection.BeginTransaction();
        Type type = typeof(IntervalDeterminationRevision);
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[type];
        // Passing 33 rather than 3 builds the table with every property marked up to version 33.
        // On a fresh store it gets its current column set at this step.
        string create = BuildCreateTableSql(type, table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('gage_record_ui_write', 3, 'Append-only gage record UI writes with cited interval determinations');
            """);
        InsertMigration(connection, transaction, 3, "003_gage_record_ui_write",
            create + "protect_insert_update_delete:" + table.Name + ";gage_record_ui_write;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 3 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=3;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionFour(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        Type type = typeof(GageDetailRevision);
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[type];
        // Also built with the version-33 column set, so the table's shape follows the current
        // GageDetailRevision properties.
        string create = BuildCreateTableSql(type, table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('complete_gage_field_coverage', 4, 'Additive gage details plus record projections for plans and history');
            """);
        InsertMigration(connection, transaction, 4, "004_complete_gage_field_coverage",
            create + "protect_insert_update_delete:" + table.Name + ";complete_gage_field_coverage;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 4 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=4;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionFive(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(CalibrationDetailRevision)];
        // The type is looked up directly for both the manifest entry and the generated SQL,
        // without a local variable.
        string create = BuildCreateTableSql(typeof(CalibrationDetailRevision), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('calibration_record_edits', 5, 'Typed calibration details and recoverable fix-forward record saves');
            """);
        InsertMigration(connection, transaction, 5, "005_calibration_record_edits",
            create + "protect_insert_update_delete:" + table.Name + ";calibration_record_edits;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 5 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=5;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionSix(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(CalibrationWorkflowRevision)];
        // Same pattern as versions 3 to 5. A failure in the triggers or inserts rolls back the new
        // table too.
        string create = BuildCreateTableSql(typeof(CalibrationWorkflowRevision), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('calibration_lifecycle', 6, 'Atomic calibration availability and completion facts');
            """);
        InsertMigration(connection, transaction, 6, "006_calibration_lifecycle",
            create + "protect_insert_update_delete:" + table.Name + ";calibration_lifecycle;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 6 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=6;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionSeven(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(AffectedWorkReviewRevision)];
        // The new table is empty, so the protection triggers affect only future writes.
        string create = BuildCreateTableSql(typeof(AffectedWorkReviewRevision), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('affected_work_review', 7, 'Reason-aware affected-work assessment and evidence');
            """);
        InsertMigration(connection, transaction, 7, "007_affected_work_review",
            create + "protect_insert_update_delete:" + table.Name + ";affected_work_review;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 7 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=7;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionEight(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var sql = new List<string>();
        // Creates every manifest table whose introduced version is exactly 8, instead of naming
        // one type. The set therefore follows the manifest.
        foreach (var pair in StoreSchemaManifest.TablesAtVersion(8)
            .Where(p => StoreSchemaManifest.IntroducedIn(p.Key) == 8))
        {
            string create = BuildCreateTableSql(pair.Key, pair.Value, schemaVersion: 33);
            Execute(connection, transaction, create);
            CreateProtectionTriggers(connection, transaction, pair.Value.Name);
            // Each table contributes its CREATE text and a marker. The entries are joined with ";"
            // in the checksum source.
            sql.Add(create + "protect_insert_update_delete:" + pair.Value.Name);
        }
        // Adds a nullable foreign-key column to action_log. InsertAction writes it only when the
        // actor has an account revision id, and on a store below version 8 such a call would fail
        // because the column does not exist yet.
        Execute(connection, transaction, "ALTER TABLE action_log ADD COLUMN actor_account_revision_id TEXT REFERENCES access_account_revision(revision_id);");
        sql.Add("ALTER TABLE action_log ADD COLUMN actor_account_revision_id TEXT REFERENCES access_account_revision(revision_id);");
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('local_access_approval', 8, 'Optional local identities and action-specific Manager decisions');
            """);
        // The checksum covers the created tables and the ALTER, joined with ";".
        InsertMigration(connection, transaction, 8, "008_local_access_approval", string.Join(";", sql), actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 8 established.", null);
        Execute(connection, transaction, "PRAGMA user_version=8;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionNine(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(AccessPasswordRules)];
        // Uses the version-33 column set, like the other single-table steps.
        string create = BuildCreateTableSql(typeof(AccessPasswordRules), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('shop_password_rules', 9, 'Manager-controlled local password requirements');
            """);
        InsertMigration(connection, transaction, 9, "009_shop_password_rules",
            create + "protect_insert_update_delete:" + table.Name + ";shop_password_rules;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 9 established; existing account requirements preserved.", null);
        Execute(connection, transaction, "PRAGMA user_version=9;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionTen(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        var sql = new List<string>();
        // Like version 8, this builds every table introduced in version 10, in the order the
        // manifest returns them.
        foreach (var pair in StoreSchemaManifest.TablesAtVersion(10)
            .Where(p => StoreSchemaManifest.IntroducedIn(p.Key) == 10))
        {
            string create = BuildCreateTableSql(pair.Key, pair.Value, schemaVersion: 33);
            Execute(connection, transaction, create);
            CreateProtectionTriggers(connection, transaction, pair.Value.Name);
            sql.Add(create + "protect_insert_update_delete:" + pair.Value.Name);
        }
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('company_access_recovery', 10, 'Optional company ownership, delegated account administration and offline recovery');
            """);
        // Entries are joined with ";", the same checksum form as version 8.
        InsertMigration(connection, transaction, 10, "010_company_access_recovery", string.Join(";", sql), actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 10 established; existing company access authority preserved.", null);
        Execute(connection, transaction, "PRAGMA user_version=10;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionEleven(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(CalibrationStandardSnapshot)];
        // The trigger marker is appended without the trailing capability key that versions 3 to 7
        // add.
        string create = BuildCreateTableSql(typeof(CalibrationStandardSnapshot), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('calibration_standard_use', 11, 'Recorded standards actually used, independent of required plans and current gage values');
            """);
        InsertMigration(connection, transaction, 11, "011_calibration_standard_use",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 11 established; prior standard-use evidence preserved.", null);
        Execute(connection, transaction, "PRAGMA user_version=11;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionTwelve(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(ReadingLimitEvaluation)];
        // One new table with triggers. Earlier rows in other tables are not touched.
        string create = BuildCreateTableSql(typeof(ReadingLimitEvaluation), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('reading_limit_evaluation', 12, 'Versioned exact numeric limit comparisons, separate from final calibration decisions');
            """);
        InsertMigration(connection, transaction, 12, "012_reading_limit_evaluation",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 12 established; no historical calculations inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=12;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionThirteen(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(ReadingAttributePair)];
        // The index is appended without a separator and runs in the same multi-statement command
        // as the CREATE TABLE. It serves lookups by reading revision and repeat number.
        string create = BuildCreateTableSql(typeof(ReadingAttributePair), table, schemaVersion: 33)
            + "CREATE INDEX reading_attribute_pair_reading ON reading_attribute_pair(reading_revision_id, repeat_number);";
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('reading_attribute_pairs', 13, 'Explicit before/after attribute observations; original unphased results are preserved');
            """);
        // The checksum therefore covers both the table and its index.
        InsertMigration(connection, transaction, 13, "013_reading_attribute_pairs",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 13 established; no historical attribute phases inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=13;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionFourteen(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(CalibrationDateCorrection)];
        // Built with the current column set and protected the same way as the other revision
        // tables.
        string create = BuildCreateTableSql(typeof(CalibrationDateCorrection), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('calibration_date_correction', 14, 'Reviewed interval date corrections with original evidence and separate requester/approver attribution');
            """);
        InsertMigration(connection, transaction, 14, "014_calibration_date_correction",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 14 established; historical dates unchanged.", null);
        Execute(connection, transaction, "PRAGMA user_version=14;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionFifteen(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(VerificationCheckRelease)];
        // A single protected table. The capability text records the intent for readers of
        // store_capability.
        string create = BuildCreateTableSql(typeof(VerificationCheckRelease), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('verification_checks', 15, 'Intermediate checks with recorded failure holds and separately reviewed releases');
            """);
        InsertMigration(connection, transaction, 15, "015_verification_checks",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 15 established; no historical checks or releases inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=15;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionSixteen(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(IssuedCalibrationCertificate)];
        // Built with the version-16 column set on purpose. Below version 23, BuildCreateTableSql
        // applies unique constraints on calibration_revision_id and
        // certificate_number_revision_id, and version 23 later rebuilds this table.
        string create = BuildCreateTableSql(typeof(IssuedCalibrationCertificate), table, schemaVersion: 16);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('issued_calibration_certificates', 16, 'Numbered passing-record certificates with frozen evidence and retained original PDF bytes');
            """);
        InsertMigration(connection, transaction, 16, "016_issued_calibration_certificates",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 16 established; no certificates inferred from existing reports.", null);
        Execute(connection, transaction, "PRAGMA user_version=16;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionSeventeen(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(CustodyTransaction)];
        // UNIQUE(supersedes_revision_id) allows many NULLs in SQLite. The partial index therefore
        // adds the rule that each gage has exactly one root row, so every gage's custody rows form
        // a single chain.
        string create = BuildCreateTableSql(typeof(CustodyTransaction), table, schemaVersion: 33)
            + " CREATE UNIQUE INDEX custody_one_root ON custody_transaction(gage_uuid) WHERE supersedes_revision_id IS NULL;";
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('custody_transactions', 17, 'Append-only checkout, service transport, return and latest-entry correction; legacy direction remains unknown');
            """);
        InsertMigration(connection, transaction, 17, "017_custody_transactions",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 17 established; no historical custody state inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=17;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionEighteen(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(UsageRevision)];
        // Same root rule as custody: one unsuperseded usage row per gage, with each revision
        // superseded at most once.
        string create = BuildCreateTableSql(typeof(UsageRevision), table, schemaVersion: 33)
            + " CREATE UNIQUE INDEX usage_one_root ON usage_revision(gage_uuid) WHERE supersedes_revision_id IS NULL;";
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('explicit_usage', 18, 'Explicit usage readings and baselines; no inferred consumption or calendar prediction');
            """);
        // The checksum covers the table, its index and the trigger marker.
        InsertMigration(connection, transaction, 18, "018_explicit_usage", create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null, "accepted", "Schema version 18 established; no historical usage inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=18;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    /// <summary>
    /// Throws if the row type has no entry in the manifest.
    /// </summary>
    internal static string TableName(Type rowType) => StoreSchemaManifest.TablesByType[rowType].Name;

    /// <summary>
    /// Only public instance properties that can be both read and written become columns. RevisionId
    /// always comes first, and the rest follow metadata-token order. That keeps column order
    /// stable, since GetProperties does not promise any particular order.
    /// </summary>
    internal static IReadOnlyList<PropertyInfo> StoredProperties(Type type) =>
        type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.CanRead && property.CanWrite)
            .OrderBy(property => property.Name == "RevisionId" ? 0 : 1)
            .ThenBy(property => property.MetadataToken)
            .ToArray();

    /// <summary>
    /// For example, SupersedesRevisionId becomes supersedes_revision_id. The generated foreign keys
    /// and the unique constraint depend on exactly that name.
    /// </summary>
    internal static string ColumnName(PropertyInfo property) => ToSnakeCase(property.Name);

    internal static void ApplyVersionNineteen(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // Built with the version-33 column set and protected like every other revision table.
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(ShopTemplateRevision)];
        string create = BuildCreateTableSql(typeof(ShopTemplateRevision), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('shop_templates', 19, 'Named reusable setups pinned to exact saved gage revisions; no historical facts changed');
            """);
        InsertMigration(connection, transaction, 19, "019_shop_templates",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 19 established; no templates or calibration facts inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=19;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    /// <summary>
    /// Adds the version-20 scheduling columns to the existing schedule_revision table instead of
    /// creating a new table.
    /// </summary>
    internal static void ApplyVersionTwenty(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // The ordinary property catalog is creation-version aware, so a
        // database currently at version 19 would omit these newly added
        // columns. Their names come only from this reviewed source.
        string[] statements = StoredProperties(typeof(ScheduleRevision))
            .Where(p => p.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion == 20)
            .Select(p => $"ALTER TABLE schedule_revision ADD COLUMN {Quote(ColumnName(p))} {SqliteType(p)};")
            .ToArray();
        // Each column is added by its own ALTER. All of them are nullable because no NOT NULL is
        // attached, so existing schedules keep NULL in them.
        foreach (string sql in statements)
        {
            Execute(connection, transaction, sql);
        }
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('native_scheduling', 20, 'Explicit anchored recurrence and storage pause; legacy rules preserved');
            """);
        // The hash is taken over the ALTER statements joined without a separator.
        InsertMigration(connection, transaction, 20, "020_native_scheduling", string.Concat(statements), actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 20 established; no schedule rules or dates inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=20;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionTwentyOne(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // is_retired is a nullable INTEGER, so every existing sequence reads NULL rather than a
        // retired or active flag.
        Execute(connection, transaction, "ALTER TABLE number_sequence_revision ADD COLUMN is_retired INTEGER;");
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('numbering_reconciliation', 21, 'Explicit reconciliation of imported certificate numbering; historical numbers retained');
            """);
        // The checksum text matches the executed ALTER exactly.
        InsertMigration(connection, transaction, 21, "021_numbering_reconciliation",
            "ALTER TABLE number_sequence_revision ADD COLUMN is_retired INTEGER;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 21 established; no number sequence selected or retired automatically.", null);
        Execute(connection, transaction, "PRAGMA user_version=21;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionTwentyTwo(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(ReminderSenderRevision)];
        // The table holds only the sender designation columns of ReminderSenderRevision, with the
        // usual revision constraints and triggers.
        string create = BuildCreateTableSql(typeof(ReminderSenderRevision), table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('due_reminder_sender', 22, 'Explicit optional reminder sender designation; no credentials in the database');
            """);
        InsertMigration(connection, transaction, 22, "022_due_reminder_sender",
            create + "protect_insert_update_delete:" + table.Name, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 22 established; no reminders enabled or credentials added.", null);
        Execute(connection, transaction, "PRAGMA user_version=22;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    /// <summary>
    /// Rebuilds issued_calibration_certificate to drop its version-16 unique constraints and add
    /// new columns, and creates certificate_disposition alongside it.
    /// </summary>
    internal static void ApplyVersionTwentyThree(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        // Rebuilding a parent with named constraints cannot be blocked by a
        // child reference. Every original cell is verified before the old
        // table is dropped.
        Execute(connection, null, "PRAGMA foreign_keys=OFF;");
        // The finally block turns foreign keys back on whether the rebuild commits or throws.
        try
        {
            using var transaction = connection.BeginTransaction();
            StoreTableAttribute table = StoreSchemaManifest.TablesByType[typeof(IssuedCalibrationCertificate)];
            // The stage table takes the final table's name only after the old table is dropped.
            const string stageName = "certificate_schema23_stage";
            string createCurrent = BuildCreateTableSql(
                typeof(IssuedCalibrationCertificate), table, schemaVersion: 33);
            // Only the CREATE TABLE header is renamed. References inside the definition, such as
            // the self-reference for supersedes_revision_id, keep naming the final table, which is
            // correct once the rename happens.
            string stage = createCurrent.Replace(
                "CREATE TABLE " + Quote(table.Name), "CREATE TABLE " + Quote(stageName),
                StringComparison.Ordinal);
            Execute(connection, transaction, stage);

            // Select only fields introduced before version 23, plus the
            // command id.
            string sourceColumns = string.Join(",",
                StoredProperties(typeof(IssuedCalibrationCertificate))
                    .Where(p => (p.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion ?? 1) < 23)
                    .Select(p => Quote(ColumnName(p)))
                    .Append("command_id"));
            // Copies every existing certificate row into the stage table in one statement.
            Execute(connection, transaction,
                $"INSERT INTO {Quote(stageName)} ({sourceColumns}) SELECT {sourceColumns} FROM {Quote(table.Name)};");
            using (var compare = connection.CreateCommand())
            {
                compare.Transaction = transaction;
                // A two-way EXCEPT: the result is 1 if any row exists on one side but not the
                // other. Rows are compared column by column over the copied set, so any changed or
                // missing cell is caught.
                compare.CommandText = $"SELECT EXISTS(SELECT {sourceColumns} FROM {Quote(table.Name)} " +
                    $"EXCEPT SELECT {sourceColumns} FROM {Quote(stageName)}) " +
                    $"OR EXISTS(SELECT {sourceColumns} FROM {Quote(stageName)} " +
                    $"EXCEPT SELECT {sourceColumns} FROM {Quote(table.Name)});";
                // A non-zero result throws before anything is dropped. The using transaction then
                // rolls back, leaving the original table in place.
                if (Convert.ToInt64(compare.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                {
                    throw new StoreIntegrityException("Certificate migration did not preserve every original cell.");
                }
            }
            // Dropping the table also drops its triggers. That is why they are created again
            // immediately after the rename.
            Execute(connection, transaction,
                $"DROP TABLE {Quote(table.Name)}; ALTER TABLE {Quote(stageName)} RENAME TO {Quote(table.Name)};");
            // Restores append-only protection on the rebuilt table under the same trigger names.
            CreateProtectionTriggers(connection, transaction, table.Name);

            StoreTableAttribute disposition = StoreSchemaManifest.TablesByType[typeof(CertificateDisposition)];
            string createDisposition = BuildCreateTableSql(
                typeof(CertificateDisposition), disposition, schemaVersion: 33);
            // Created after the rebuild, so it starts empty and protected.
            Execute(connection, transaction, createDisposition);
            CreateProtectionTriggers(connection, transaction, disposition.Name);
            // The first index allows one certificate with no replaces_certificate_id per
            // calibration revision. The second allows at most one withdraw and one replace
            // disposition per certificate.
            Execute(connection, transaction, """
                CREATE UNIQUE INDEX certificate_one_original ON issued_calibration_certificate(calibration_revision_id) WHERE replaces_certificate_id IS NULL;
                CREATE UNIQUE INDEX certificate_one_disposition_kind ON certificate_disposition(certificate_id, kind);
                """);
            Execute(connection, transaction, """
                INSERT INTO store_capability(capability_key, introduced_schema_version, description)
                VALUES ('certificate_dispositions', 23, 'Explicit withdrawal and linked replacement; original PDFs, numbers and evidence retained');
                """);
            // The checksum covers the current certificate CREATE, the disposition CREATE and both
            // indexes. The staging and copy statements are not included.
            InsertMigration(connection, transaction, 23, "023_certificate_dispositions",
                createCurrent + createDisposition + """
                CREATE UNIQUE INDEX certificate_one_original ON issued_calibration_certificate(calibration_revision_id) WHERE replaces_certificate_id IS NULL;
                CREATE UNIQUE INDEX certificate_one_disposition_kind ON certificate_disposition(certificate_id, kind);
                """, actor);
            InsertAction(connection, transaction, actor, commandType, "1", null,
                "accepted", "Schema version 23 established; no withdrawal or replacement relationships inferred.", null);
            Execute(connection, transaction, "PRAGMA user_version=23;");
            // Runs inside the open transaction. If it throws, the rebuild is discarded together
            // with everything else in this step.
            StoreFileValidation.ValidateFull(connection, transaction);
            beforeCommit?.Invoke();
            transaction.Commit();
        }
        finally
        {
            // Runs on the bare connection after the transaction has been committed or rolled back.
            Execute(connection, null, "PRAGMA foreign_keys=ON;");
        }
    }

    internal static void ApplyVersionTwentyFour(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // Adds a nullable foreign-key column. Existing gage revisions read NULL, and the reference
        // is checked at commit because it is deferred.
        Execute(connection, transaction, """
            ALTER TABLE gage_revision ADD COLUMN restricted_use_approval_revision_id TEXT REFERENCES manager_approval_request(revision_id) DEFERRABLE INITIALLY DEFERRED;
            """);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('restricted_use_release', 24, 'Explicit reviewed range tied to a saved release; original calibration results retained');
            """);
        // The checksum text matches the single executed ALTER.
        InsertMigration(connection, transaction, 24, "024_restricted_use_release",
            "ALTER TABLE gage_revision ADD COLUMN restricted_use_approval_revision_id TEXT REFERENCES manager_approval_request(revision_id) DEFERRABLE INITIALLY DEFERRED;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 24 established; no restricted-use releases inferred.", null);
        Execute(connection, transaction, "PRAGMA user_version=24;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionTwentyFive(
        SqliteConnection connection,
        ActorSnapshot actor,
        string commandType,
        Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        Type type = typeof(SavedTermChange);
        StoreTableAttribute table = StoreSchemaManifest.TablesByType[type];
        // The generated CHECK constraints specific to SavedTermChange are part of this CREATE
        // statement.
        string create = BuildCreateTableSql(type, table, schemaVersion: 33);
        Execute(connection, transaction, create);
        CreateProtectionTriggers(connection, transaction, table.Name);
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('saved_term_changes', 25, 'Explicit name edits and identity merges; original references retained');
            """);
        // The checksum source is the CREATE statement alone.
        InsertMigration(connection, transaction, 25, "025_saved_term_changes", create, actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 25 established; no names changed or merged automatically.", null);
        Execute(connection, transaction, "PRAGMA user_version=25;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    internal static void ApplyVersionTwentySix(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        // Same staging approach as version 23, with foreign keys off so the parent table can be
        // dropped.
        Execute(connection, null, "PRAGMA foreign_keys=OFF;");
        try
        {
            using var transaction = connection.BeginTransaction();
            Type type = typeof(ProcedureRevision);
            StoreTableAttribute table = StoreSchemaManifest.TablesByType[type];
            // With schemaVersion 26, BuildCreateTableSql no longer adds NOT NULL to
            // effective_date, which it adds for ProcedureRevision below version 26. The column
            // becomes nullable while every other column keeps its rule.
            string create = BuildCreateTableSql(type, table, schemaVersion: 26);
            const string stageName = "procedure_schema26_stage";
            Execute(connection, transaction, create.Replace(
                "CREATE TABLE " + Quote(table.Name), "CREATE TABLE " + Quote(stageName), StringComparison.Ordinal));
            // Unlike version 23, the copy lists every stored property and command_id, without
            // filtering by introduced version.
            string columns = string.Join(",", StoredProperties(type).Select(p => Quote(ColumnName(p))).Append("command_id"));
            Execute(connection, transaction,
                $"INSERT INTO {Quote(stageName)} ({columns}) SELECT {columns} FROM {Quote(table.Name)};");
            using (var compare = connection.CreateCommand())
            {
                compare.Transaction = transaction;
                // The same symmetric EXCEPT check as version 23: any row present on only one side
                // throws before the drop.
                compare.CommandText = $"SELECT EXISTS(SELECT {columns} FROM {Quote(table.Name)} EXCEPT SELECT {columns} FROM {Quote(stageName)}) " +
                    $"OR EXISTS(SELECT {columns} FROM {Quote(stageName)} EXCEPT SELECT {columns} FROM {Quote(table.Name)});";
                if (Convert.ToInt64(compare.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                {
                    throw new StoreIntegrityException("Instruction migration did not preserve every original cell.");
                }
            }
            // The drop removes the old triggers, which are recreated on the renamed table next.
            Execute(connection, transaction, $"DROP TABLE {Quote(table.Name)}; ALTER TABLE {Quote(stageName)} RENAME TO {Quote(table.Name)};");
            CreateProtectionTriggers(connection, transaction, table.Name);
            Execute(connection, transaction, """
                INSERT INTO store_capability(capability_key, introduced_schema_version, description)
                VALUES ('undated_imported_instructions', 26, 'Retain imported instruction text and unknown source dates without inventing history');
                """);
            // The checksum source is the new table's CREATE text.
            InsertMigration(connection, transaction, 26, "026_undated_imported_instructions", create, actor);
            InsertAction(connection, transaction, actor, commandType, "1", null,
                "accepted", "Schema version 26 established; existing instruction dates and content unchanged.", null);
            Execute(connection, transaction, "PRAGMA user_version=26;");
            StoreFileValidation.ValidateFull(connection, transaction);
            beforeCommit?.Invoke();
            transaction.Commit();
        }
        finally
        {
            Execute(connection, null, "PRAGMA foreign_keys=ON;");
        }
    }

    internal static void ApplyVersionTwentySeven(
        SqliteConnection connection, ActorSnapshot actor, string commandType, Action? beforeCommit = null)
    {
        using var transaction = connection.BeginTransaction();
        // A nullable column, so existing sequences read NULL for pattern.
        Execute(connection, transaction, "ALTER TABLE number_sequence_revision ADD COLUMN pattern TEXT;");
        Execute(connection, transaction, """
            INSERT INTO store_capability(capability_key, introduced_schema_version, description)
            VALUES ('numbering_patterns', 27, 'Optional date and alphanumeric numbering patterns; existing literal prefixes unchanged');
            """);
        InsertMigration(connection, transaction, 27, "027_numbering_patterns",
            "ALTER TABLE number_sequence_revision ADD COLUMN pattern TEXT;", actor);
        InsertAction(connection, transaction, actor, commandType, "1", null,
            "accepted", "Schema version 27 established; existing numbering formats unchanged.", null);
        Execute(connection, transaction, "PRAGMA user_version=27;");
        beforeCommit?.Invoke();
        transaction.Commit();
    }

    /// <summary>
    /// Needed on every connection that writes, because the insert triggers call
    /// allavia_write_authorized.
    /// </summary>
    internal static void ConfigureWritable(SqliteConnection connection)
    {
        // Registered on this connection only. Connections without it cannot satisfy the insert
        // triggers, because the function is unknown to them.
        connection.CreateFunction("allavia_write_authorized", () => 1L, isDeterministic: true);
        Execute(connection, null, "PRAGMA foreign_keys=ON; PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;");
        EnsureSqliteVersion(connection);
    }

    /// <summary>
    /// Registers no write function and sets query_only, so this connection refuses every write.
    /// </summary>
    internal static void ConfigureReadOnly(SqliteConnection connection)
    {
        Execute(connection, null, "PRAGMA foreign_keys=ON; PRAGMA query_only=ON; PRAGMA busy_timeout=5000;");
        EnsureSqliteVersion(connection);
    }

    /// <summary>
    /// Reads the engine version from SQLite itself, because the engine is bundled with the data
    /// library and its version is only known at run time.
    /// </summary>
    internal static void EnsureSqliteVersion(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT sqlite_version();";
        // sqlite_version returns dotted text such as "3.51.3", which Version.Parse turns into a
        // comparable Version.
        var actual = Version.Parse(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture)!);
        if (actual < MinimumSqliteVersion)
        {
            throw new InvalidStoreFileException($"Bundled SQLite {actual} is older than required {MinimumSqliteVersion}.", null);
        }
    }

    internal static void Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Appends one action_log row and returns its command id, which is either the one supplied or a
    /// new GUID in "D" format.
    /// </summary>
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
        // A caller-supplied id lets other rows in the same transaction reference the action before
        // it is written.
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
        // The round-trip "O" format with invariant culture gives ISO 8601 text with a UTC offset,
        // the same format used for applied_at_utc.
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$sid", actor.WindowsSid);
        command.Parameters.AddWithValue("$display", actor.DisplayName);
        command.Parameters.AddWithValue("$machine", actor.MachineName);
        // Optional values are sent as DBNull so they are stored as SQL NULL rather than being
        // dropped as missing parameters.
        command.Parameters.AddWithValue("$batch", (object?)importBatchId ?? DBNull.Value);
        command.Parameters.AddWithValue("$outcome", outcome);
        command.Parameters.AddWithValue("$reason", (object?)reason ?? DBNull.Value);
        command.Parameters.AddWithValue("$correlation", (object?)correlationId ?? DBNull.Value);
        // The column is added only for actors with an account revision id. The Replace calls must
        // match the SQL fragments above exactly, so editing that literal means editing these
        // strings too.
        if (actor.AccountRevisionId is not null)
        {
            command.CommandText = command.CommandText
                .Replace("import_batch_id, outcome, reason, correlation_id)",
                    "import_batch_id, outcome, reason, correlation_id, actor_account_revision_id)",
                    StringComparison.Ordinal)
                .Replace("$batch, $outcome, $reason, $correlation);",
                    "$batch, $outcome, $reason, $correlation, $account);", StringComparison.Ordinal);
            command.Parameters.AddWithValue("$account", actor.AccountRevisionId);
        }
        command.ExecuteNonQuery();
        return commandId;
    }

    /// <summary>
    /// Turns a row type into a STRICT CREATE TABLE. It takes the columns whose introduced version
    /// is at most schemaVersion, with unmarked properties counting as version 1. Every row type
    /// must have a SupersedesRevisionId property, because the foreign key and unique constraint
    /// added below name supersedes_revision_id.
    /// </summary>
    private static string BuildCreateTableSql(Type type, StoreTableAttribute table, int schemaVersion = 33)
    {
        var columns = new List<string>();
        var properties = StoredProperties(type)
            .Where(p => (p.GetCustomAttribute<StoreIntroducedInAttribute>()?.SchemaVersion ?? 1) <= schemaVersion)
            .ToArray();
        foreach (PropertyInfo property in properties)
        {
            // For example, an int property becomes INTEGER NOT NULL, an int? becomes INTEGER, and
            // an unmarked string becomes nullable TEXT.
            string column = Quote(ColumnName(property)) + " " + SqliteType(property);
            if (property.Name == "RevisionId")
            {
                // RevisionId is the primary key of every generated table and the target of the
                // self-reference on supersedes_revision_id.
                column += " NOT NULL PRIMARY KEY";
            }
            else if (IsRequired(property) ||
                (type == typeof(ProcedureRevision) && property.Name == "EffectiveDate" && schemaVersion < 26))
            {
                column += " NOT NULL";
            }
            columns.Add(column);
        }
        // Every generated row points back to the action_log entry that wrote it.
        columns.Add("command_id TEXT NOT NULL REFERENCES action_log(command_id)");
        columns.Add("FOREIGN KEY(supersedes_revision_id) REFERENCES " +
            Quote(table.Name) + "(revision_id) DEFERRABLE INITIALLY DEFERRED");
        // Each revision can be superseded at most once. Many root rows with NULL are still
        // allowed.
        columns.Add("UNIQUE(supersedes_revision_id)");

        // Single-column references come from StoreReferenceAttribute and are all deferred to
        // commit, so rows can be inserted in any order inside a transaction.
        foreach (PropertyInfo property in properties)
        {
            var reference = property.GetCustomAttribute<StoreReferenceAttribute>();
            if (reference is null)
            {
                continue;
            }
            string targetTable = ReferenceTable(reference);
            columns.Add($"FOREIGN KEY({Quote(ColumnName(property))}) REFERENCES {Quote(targetTable)}" +
                $"({Quote(reference.TargetColumn)}) DEFERRABLE INITIALLY DEFERRED");
        }
        // Composite references must name at least one local property and the same number of target
        // columns. Otherwise table generation throws.
        foreach (StoreCompositeReferenceAttribute reference in type.GetCustomAttributes<StoreCompositeReferenceAttribute>())
        {
            if (reference.LocalProperties.Length == 0 || reference.LocalProperties.Length != reference.TargetColumns.Length)
            {
                throw new InvalidOperationException("Composite reference on " + type.Name + " has mismatched columns.");
            }
            IEnumerable<string> localColumns = reference.LocalProperties.Select(propertyName =>
                ColumnName(type.GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public)
                    ?? throw new InvalidOperationException($"Composite reference property {type.Name}.{propertyName} does not exist.")));
            columns.Add($"FOREIGN KEY({string.Join(",", localColumns.Select(Quote))}) REFERENCES {Quote(reference.TargetTable)}" +
                $"({string.Join(",", reference.TargetColumns.Select(Quote))}) DEFERRABLE INITIALLY DEFERRED");
        }
        // Certificates built below version 23 keep two fixed unique columns. From version 23 on,
        // the manifest's UniqueColumns apply.
        string[] uniques = type == typeof(IssuedCalibrationCertificate) && schemaVersion < 23
            ? ["calibration_revision_id", "certificate_number_revision_id"]
            : table.UniqueColumns;
        foreach (string unique in uniques)
        {
            // A unique constraint is emitted only if its column exists at this schema version, so
            // unique columns added in later versions are skipped for earlier builds.
            if (properties.Any(p => ColumnName(p) == unique)) columns.Add("UNIQUE(" + Quote(unique) + ")");
        }
        // A withdrawal must have no replacement certificate, and a replacement must name one.
        if (type == typeof(CertificateDisposition)) columns.Add("CHECK((kind='withdraw' AND replacement_certificate_id IS NULL) OR (kind='replace' AND replacement_certificate_id IS NOT NULL))");
        if (type == typeof(SavedTermChange))
        {
            // Term changes are single facts, never superseded, and limited to the edit and merge
            // operations.
            columns.Add("CHECK(operation IN ('edit','merge') AND supersedes_revision_id IS NULL)");
            // Exactly one kind of pair must be filled: person, organization or place. Both its
            // from and to ids must be set and the other four left NULL.
            columns.Add("CHECK((from_person_revision_id IS NOT NULL AND to_person_revision_id IS NOT NULL AND from_organization_revision_id IS NULL AND to_organization_revision_id IS NULL AND from_place_revision_id IS NULL AND to_place_revision_id IS NULL) OR (from_organization_revision_id IS NOT NULL AND to_organization_revision_id IS NOT NULL AND from_person_revision_id IS NULL AND to_person_revision_id IS NULL AND from_place_revision_id IS NULL AND to_place_revision_id IS NULL) OR (from_place_revision_id IS NOT NULL AND to_place_revision_id IS NOT NULL AND from_person_revision_id IS NULL AND to_person_revision_id IS NULL AND from_organization_revision_id IS NULL AND to_organization_revision_id IS NULL))");
        }
        // STRICT makes SQLite reject values that do not fit a column's declared type instead of
        // converting them.
        return $"CREATE TABLE {Quote(table.Name)}({string.Join(",", columns)}) STRICT;";
    }

    /// <summary>
    /// An explicit table name takes precedence. Otherwise the target type is resolved through the
    /// manifest, and an attribute that has neither one throws.
    /// </summary>
    private static string ReferenceTable(StoreReferenceAttribute reference) =>
        reference.TargetTable ?? TableName(reference.TargetType ?? throw new InvalidOperationException(
            "A store reference has no target table or type."));

    /// <summary>
    /// Nullable value types map like their underlying type. Every type not listed, including
    /// strings, floating-point and decimal values and enums without StoreAsInteger, maps to TEXT.
    /// </summary>
    private static string SqliteType(PropertyInfo property)
    {
        Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (type == typeof(byte[])) return "BLOB";
        if (type == typeof(bool) || type == typeof(int) || type == typeof(long) ||
            (type.IsEnum && property.GetCustomAttribute<StoreAsIntegerAttribute>() is not null)) return "INTEGER";
        return "TEXT";
    }

    /// <summary>
    /// A property counts as required if it is marked with either attribute, or if it is a
    /// non-nullable value type. A plain string is therefore optional unless marked.
    /// </summary>
    private static bool IsRequired(PropertyInfo property)
    {
        if (property.GetCustomAttribute<StoreRequiredAttribute>() is not null ||
            property.GetCustomAttribute<RequiredMemberAttribute>() is not null)
        {
            return true;
        }
        return property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) is null;
    }

    /// <summary>
    /// Updates and deletes always abort. Inserts abort only when allavia_write_authorized() does
    /// not return 1.
    /// </summary>
    private static void CreateProtectionTriggers(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string table)
    {
        // There is no IF NOT EXISTS, so creating the triggers twice on one table fails. The
        // rebuild steps can recreate them only because dropping the table removed the old ones.
        Execute(connection, transaction, $"""
            CREATE TRIGGER {Quote("protect_insert_" + table)} BEFORE INSERT ON {Quote(table)}
            WHEN allavia_write_authorized() != 1
            BEGIN SELECT RAISE(ABORT, 'StoreWriter is the only insert path'); END;
            CREATE TRIGGER {Quote("protect_update_" + table)} BEFORE UPDATE ON {Quote(table)}
            BEGIN SELECT RAISE(ABORT, 'append-only table'); END;
            CREATE TRIGGER {Quote("protect_delete_" + table)} BEFORE DELETE ON {Quote(table)}
            BEGIN SELECT RAISE(ABORT, 'append-only table'); END;
            """);
    }

    /// <summary>
    /// Records one row per schema version, so a second record for the same version fails on the
    /// primary key.
    /// </summary>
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
        // The hash covers the UTF-8 bytes of the checksum source and is stored as 64 uppercase hex
        // characters.
        command.Parameters.AddWithValue("$hash", Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(checksumSource))));
        command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$sid", actor.WindowsSid);
        command.Parameters.AddWithValue("$display", actor.DisplayName);
        command.Parameters.AddWithValue("$machine", actor.MachineName);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts an underscore before an uppercase letter that follows a lowercase one, or that
    /// starts a new word after an acronym. For example, RevisionId becomes revision_id and PDFBytes
    /// becomes pdf_bytes.
    /// </summary>
    private static string ToSnakeCase(string value)
    {
        var result = new StringBuilder(value.Length + 8);
        for (int i = 0; i < value.Length; i++)
        {
            char character = value[i];
            // For PDFBytes, D and F get no underscore because their neighbours are uppercase. B
            // does, because the next character y is lowercase.
            if (i > 0 && char.IsUpper(character) &&
                (char.IsLower(value[i - 1]) || i + 1 < value.Length && char.IsLower(value[i + 1])))
            {
                result.Append('_');
            }
            result.Append(char.ToLowerInvariant(character));
        }
        return result.ToString();
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes "a""b" and is
    /// read as one identifier.
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
