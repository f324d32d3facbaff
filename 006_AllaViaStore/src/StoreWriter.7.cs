/*
 * Records custody events for gages inside a caller's transaction, and rebuilds a new database from
 * an export folder. A custody request is checked for shape and access, replayed if it already
 * exists, then checked against the gage's current custody state before a revision row, an audit
 * action and an action target are written. Recovery works in a fixed order. It reads and validates
 * the manifest, builds a reference schema in memory at the bundle's version, and loads every
 * table's JSON Lines file into a temporary file while checking checksum receipts. It then commits,
 * migrates to schema 33, records a recovery action, validates the file and moves it onto a target
 * path that must not already exist.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
/// <summary>
/// Callers must supply an open transaction that owns the writes. A replay with the same RequestId
/// returns the stored row and writes nothing, while any new row chains to the latest custody
/// transaction through SupersedesRevisionId.
/// </summary>
internal CustodyTransaction RecordCustodyInTransaction(
        SqliteTransaction tx,
        CustodyInput input,
        ActorSnapshot actor)
    {   ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input); ValidateActor(actor);
        // Null text fields pass. A 241-character holder fails, and so does any value containing a
        // control character such as a tab or newline. Note is only length-checked, so it may
        // contain line breaks.
        if (input.RequestId == Guid.Empty || input.GageUuid == Guid.Empty ||
            input.Kind is not ("checkout" or "service" or "return" or "void") ||
            new[] { input.Holder, input.Destination, input.JobReference }.Any(v =>
                v?.Length > 240 || v is not null && v.Any(char.IsControl)) ||
            input.Note?.Length > 5000)
            throw new InvalidStoreCommandException(
                "Choose a custody action and use short holder, destination and job names (up to 240 characters).");
        // Access is demanded before existing rows are read, so a replay also requires record
        // access.
        DemandRecordAccess(tx, actor);

        // The revision id depends only on the request id, so a retried submission always maps to
        // the same row.
        var id = $"custody:{input.RequestId:D}";
        // Derived from the JSON of the whole input, so changing any field, including the note or
        // expected transaction, gives a different value on replay.
        var subject = AccessPasswords.Subject(JsonSerializer.Serialize(input));
        // SingleOrDefault throws if two rows share the id; that exception is not caught here.
        var existing = ReadRows<CustodyTransaction>(tx).SingleOrDefault(r => r.RevisionId == id);
        if (existing is not null)
        {   if (existing.RequestHash != subject || existing.RecorderAccountRevisionId !=
                    actor.AccountRevisionId || existing.RecorderWindowsSid != actor.WindowsSid ||
                    existing.RecorderMachineName != actor.MachineName)
                throw new InvalidStoreCommandException(
                    "This custody request already records different details or a different recorder. It cannot be overwritten.");
            // An exact replay by the same account, Windows SID and machine returns the stored row
            // unchanged, with no second audit action.
            return existing;
        }

        var (gage, current) = StoreReader.ReadCustodyContext(connection, input.GageUuid);
        // Optimistic concurrency check: the form carries the latest transaction id it showed. Any
        // event recorded since then makes the ids differ, and the request is refused.
        if (current.LatestTransactionId != input.ExpectedTransactionId)
            throw new InvalidStoreCommandException(
                "Custody changed while this form was open. Refresh and review the current holder; nothing was saved.");
        // Checkout and service both open a checkout, so neither is allowed while one is
        // outstanding. Checkout needs a holder; service needs a destination and a note instead.
        if (input.Kind is "checkout" or "service")
        {   if (current.Checkout is not null)
                throw new InvalidStoreCommandException(
                    "A checkout is already recorded. Return it before recording another.");
            if (input.Kind == "checkout" && string.IsNullOrWhiteSpace(input.Holder))
                throw new InvalidStoreCommandException("Enter who is checking the gage out. Destination is optional.");
            if (input.Kind == "service" &&
                (string.IsNullOrWhiteSpace(input.Destination) || string.IsNullOrWhiteSpace(input.Note)))
                throw new InvalidStoreCommandException(
                    "Record the destination and purpose for service transport.");
        }
        if (input.Kind == "return" && current.Checkout is null)
            throw new InvalidStoreCommandException(
                "No checkout is recorded to return. Historical entries do not establish an outstanding checkout.");
        // The first history entry is treated as the latest event. A void needs such an event that
        // is not itself a void, plus an explanatory note.
        var lastEvent = current.History.FirstOrDefault();
        if (input.Kind == "void" && (lastEvent is null || lastEvent.Kind == "void" ||
            string.IsNullOrWhiteSpace(input.Note)))
            throw new InvalidStoreCommandException(
                "Only the latest physical transaction can be marked entered in error. Explain the correction; the original will stay in history.");
        // Finds the checkout that was open before the voided event. Example: checkout A has
        // CheckoutRevisionId A, and return R supersedes A with no checkout. Voiding R gives before
        // = A and superseded = A, so the void row reopens checkout A. Voiding A itself, as the
        // first event, gives null. Single throws if the referenced revision is missing from
        // History.
        var before = lastEvent?.SupersedesRevisionId;
        var superseded = before is null ? null :
            current.History.Single(t => t.RevisionId == before).CheckoutRevisionId;

        // CheckoutRevisionId is the row's own id for checkout or service, the restored checkout
        // for a void, and null for a return. ExpectedReturnOn is kept only for events that open a
        // checkout. Status and due fields are snapshots of the state before this event.
        var transaction = new CustodyTransaction
        {   RevisionId = id, EntityId = $"custody:{gage.GageUuid}", ExternalKey = id,
            SupersedesRevisionId = current.LatestTransactionId,
            GageEntityId = gage.EntityId, GageUuid = gage.GageUuid, GageRevisionId = gage.RevisionId,
            Kind = input.Kind, CheckoutRevisionId = input.Kind is "checkout" or "service" ? id :
                input.Kind == "void" ? superseded : null,
            Holder = TrimOrNull(input.Holder), Destination = TrimOrNull(input.Destination),
            JobReference = TrimOrNull(input.JobReference), Note = TrimOrNull(input.Note),
            ExpectedReturnOn = input.Kind is "checkout" or "service" ? input.ExpectedReturnOn : null,
            RecordedAtUtc = DateTimeOffset.UtcNow, RecordedBy = actor.DisplayName,
            RecorderWindowsSid = actor.WindowsSid, RecorderMachineName = actor.MachineName,
            RecorderAccountRevisionId = actor.AccountRevisionId, RequestHash = subject,
            StatusAtRecording = current.Status, DueDateAtRecording = current.DueDate,
            DueStateAtRecording = current.DueState };

        // The audit action is inserted first because its id links both the custody row and the
        // gage target. The request id is stored as its D-format string.
        var actionId = StoreSchema.InsertAction(
            connection, tx, actor, $"custody.{input.Kind}", "1", null, "accepted",
            transaction.Note, input.RequestId.ToString("D"));
        InsertValidatedRow(tx, actionId, transaction);
        InsertActionTarget(tx, actionId, nameof(GageRevision), gage.EntityId, gage.RevisionId);
        return transaction;
    }

    /// <summary>
    /// Public entry point with no pre-publish callback.
    /// </summary>
    public static ExportBundleRecoveryResult RestoreExportBundle(
        string directoryPath, string targetPath, ActorSnapshot actor) =>
        RestoreExportBundle(directoryPath, targetPath, actor, null);
    /// <summary>
    /// Builds the whole database in a temporary file beside the target and only moves it into place
    /// after every check passes. StoreException types propagate unchanged. JSON, lookup, format,
    /// overflow, argument and SQLite errors become InvalidStoreFileException, and IO or access
    /// errors become StoreIoException. In every case the temporary file is removed.
    /// </summary>
    internal static ExportBundleRecoveryResult RestoreExportBundle(
        string directoryPath, string targetPath, ActorSnapshot actor, Action? beforePublish,
        Action? beforeMigrationCommit = null)
    {   ValidateActor(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        // Trailing separators are trimmed so that "source + separator" prefix checks work whether
        // or not the caller ended the path with one.
        var source = System.IO.Path.GetFullPath(directoryPath).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        var target = StorePathGuard.DemandLocal(targetPath);
        // Checked early to fail fast, and again just before the move, because the target could
        // appear while recovery runs.
        DemandNewRecoveryTarget(target);
        if (source.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
            throw new InvalidStoreFileException("An incomplete export cannot be recovered.");
        // A target inside the source folder is refused; the comparison ignores case.
        if (target.StartsWith(source + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidStoreCommandException("Create the recovered database outside the source export folder.");
        var targetDir = System.IO.Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(targetDir);
        // Placing the temporary file in the target's directory makes the final File.Move a rename
        // within one directory.
        var temp = System.IO.Path.Combine(targetDir, ".allavia-recovery-" + Guid.NewGuid().ToString("N") + ".partial");
        // Set only after CreateNew succeeds, so the finally block never deletes a file this call
        // did not create.
        var publish = false;
        try
        {   using var manifestStream = OpenBundleFile(source, "manifest.json");
            // Manifests over 16 MiB (16,777,216 bytes) are refused before hashing or parsing.
            if (manifestStream.Length > 16 * 1024 * 1024L)
                throw new InvalidStoreFileException("The export manifest is too large to read safely.");
            // The hash covers the exact manifest bytes and is reported in the audit action and the
            // result. The stream is rewound because hashing reads it to the end.
            var manifestSha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(manifestStream));
            manifestStream.Position = 0;
            using var manifest = JsonDocument.Parse(manifestStream);
            // UniqueProperties throws ArgumentException on duplicate keys, and a missing key
            // throws KeyNotFoundException; both surface as a malformed-export error.
            var root = UniqueProperties(manifest.RootElement);
            if (root["bundleFormat"].GetString() != "allavia.lossless.v1")
                throw new InvalidStoreFileException("This is not a supported AllaVia export bundle.");
            var version = root["schemaVersion"].GetInt32();
            if (version is < 1 or > 33)
                throw new InvalidStoreFileException(
                    $"Export recovery supports schema versions 1 through 33, not {version}. Keep this export; a newer schema requires a compatible newer build.");
            if (root["jsonLinesEncoding"].GetString() != "UTF-8" ||
                root["blobEncoding"].GetString() != "base64")
                throw new InvalidStoreFileException("The export encoding is not supported.");
            // ToDictionary rejects duplicate table names. The ordinal-sorted names must equal the
            // expected list in sequence, so that list must itself be in ordinal order.
            var tables = root["tables"].EnumerateArray()
                .ToDictionary(t => UniqueProperties(t)["name"].GetString()!, StringComparer.Ordinal);
            var expected = StoreSchemaManifest.ProtectedTablesAtVersion(version);
            if (!tables.Keys.Order(StringComparer.Ordinal).SequenceEqual(expected))
                throw new InvalidStoreFileException(
                    "The export must contain every expected table exactly once, with no unknown tables.");
            // Without a "files" array the bundle has no checksum receipts. File names are still
            // tracked as consumed, but hashes are not checked.
            var receipts = root.TryGetValue("files", out var receiptArray)
                ? receiptArray.EnumerateArray().ToDictionary(
                    f => UniqueProperties(f)["path"].GetString()!, StringComparer.Ordinal)
                : null;
            var consumedReceipts = new HashSet<string>(StringComparer.Ordinal);
            var counts = new SortedDictionary<string, long>(StringComparer.Ordinal);
            // CreateNew fails if the random name already exists; the handle is closed at once,
            // leaving an empty file for SQLite to open.
            using (new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) publish = true;
            string recoveryActionId;
            using (var recovered = OpenWritable(temp))
            using (var schema = new SqliteConnection("Data Source=:memory:;Pooling=False"))
            {   schema.Open();
                // The in-memory schema is only a reference for DDL and column definitions, so the
                // actor's account revision is cleared for it.
                StoreSchema.CreateAtVersion(schema, actor with { AccountRevisionId = null }, version);
                // Foreign keys stay off during the bulk load, so tables can be filled in any
                // order. They are switched back on after commit, before full validation.
                StoreSchema.Execute(recovered, null, "PRAGMA foreign_keys=OFF;");
                using (var recoveredTransaction = recovered.BeginTransaction())
                {   using (var command = schema.CreateCommand())
                    {   command.CommandText = """
                            SELECT sql FROM sqlite_schema WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%'
                            ORDER BY CASE type WHEN 'table' THEN 0 WHEN 'index' THEN 1 ELSE 2 END, name;
                            """;
                        using var reader = command.ExecuteReader();
                        while (reader.Read()) StoreSchema.Execute(recovered, recoveredTransaction, reader.GetString(0));
                    }
                    StoreSchema.Execute(recovered, recoveredTransaction,
                        $"PRAGMA application_id=1196118868; PRAGMA user_version={version};");
                    foreach (var name in expected)
                    {   var metadata = UniqueProperties(tables[name]);
                        var columns = StoreExporter.ReadColumns(schema, name);
                        var manifestColumns = metadata["columns"].EnumerateArray()
                            .Select(UniqueProperties).ToArray();
                        // Columns must match by position in name and type, and "nullable" must be
                        // the opposite of NotNull; for example, a NOT NULL column needs
                        // nullable=false.
                        if (manifestColumns.Length != columns.Count || manifestColumns.Where((c, i) =>
                            c["name"].GetString() != columns[i].Name || c["sqliteType"].GetString() != columns[i].Type ||
                            c["nullable"].GetBoolean() == columns[i].NotNull).Any())
                            throw new InvalidStoreFileException(
                                "Export column definitions do not match the supported schema: " + name);
                        if (metadata["jsonLines"].GetString() != name + ".jsonl" ||
                            metadata["csv"].GetString() != name + ".csv")
                            throw new InvalidStoreFileException("Export filenames must match their tables.");
                        var expectedRows = metadata["rowCount"].GetInt64();
                        if (expectedRows < 0) throw new InvalidStoreFileException("An export row count cannot be negative.");
                        using var rowStream = OpenBundleFile(source, name + ".jsonl");
                        // Column names come from the reference schema rather than the manifest,
                        // and the loaded row count must equal the manifest's rowCount.
                        counts[name] = RestoreTable(recovered, recoveredTransaction, name, columns, rowStream);
                        if (counts[name] != expectedRows)
                            throw new InvalidStoreFileException("Export row count does not match: " + name);
                        // The JSON Lines file is hashed after it has been loaded. The CSV file is
                        // never parsed; it is only checksummed and marked as consumed.
                        VerifyReceipt(rowStream, name + ".jsonl", receipts, consumedReceipts);
                        using var csvStream = OpenBundleFile(source, name + ".csv");
                        VerifyReceipt(csvStream, name + ".csv", receipts, consumedReceipts);
                    }
                    ValidateRecoveredContent(recovered, recoveredTransaction, source, receipts,
                        consumedReceipts, version);
                    // With receipts present, every listed file must have been consumed and every
                    // consumed file must be listed.
                    if (receipts is not null && !consumedReceipts.SetEquals(receipts.Keys))
                        throw new InvalidStoreFileException("The export checksum list has missing or unexpected files.");
                    recoveredTransaction.Commit();
                }
                StoreSchema.Execute(recovered, null, "PRAGMA foreign_keys=ON;");
                StoreFileValidation.ValidateFull(recovered);
                // Migrations run in their own steps after the load commits, from the bundle's
                // version up to 33, with an optional callback before their commit.
                StoreSchema.ApplyMigrations(
                    recovered, version, 33, actor, "store.migrate",
                    beforeMigrationCommit);
                // Written after migration, so the recovery action is recorded in the schema 33
                // database.
                using (var tx = recovered.BeginTransaction())
                {   recoveryActionId = StoreSchema.InsertAction(
                        recovered, tx, actor, "store.recover_export", "1", null, "accepted",
                        $"Recovered complete export from schema {version} into a new schema 33 database; manifest SHA-256 {manifestSha256}" +
                        (receipts is null ? "; legacy bundle has no file checksum receipts." : "; file checksum receipts verified."), null);
                    tx.Commit();
                }
                StoreFileValidation.ValidateFull(recovered);
                // A TRUNCATE checkpoint writes WAL content into the main file, and DELETE journal
                // mode drops the WAL sidecar, so the file moved onto the target is complete on its
                // own.
                StoreSchema.Execute(recovered, null, "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;");
            }
            // Validated again by path after the connection is disposed, which checks the file
            // exactly as it will be published.
            StoreFileValidation.ValidateFull(temp);
            beforePublish?.Invoke();
            DemandNewRecoveryTarget(target);
            // overwrite:false makes the move throw an IOException if the target appeared after the
            // second check; this surfaces as StoreIoException.
            File.Move(temp, target, false);
            return new(target, 33, counts,
                receipts is not null, manifestSha256, recoveryActionId)
            { SourceSchemaVersion = version };
        }
        catch (StoreException)
        {   throw;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException
            or ArgumentException or FormatException or OverflowException or SqliteException)
        {   throw new InvalidStoreFileException(
                "The export is incomplete, malformed, or has invalid relationships. No recovered database was published.", ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {   throw new StoreIoException("Could not recover the export. Existing databases were not replaced.", ex);
        }
        finally { if (publish) DeleteNewStoreFiles(temp); }
    }

    /// <summary>
    /// The target is refused if the database path or any SQLite sidecar path exists, whether as a
    /// file or a directory.
    /// </summary>
    static void DemandNewRecoveryTarget(string target)
    {   if (new[] { "", "-wal", "-shm", "-journal" }.Any(suffix =>
            Directory.Exists(target + suffix) || File.Exists(target + suffix)))
            throw new StoreFileAlreadyExistsException(target);
    }

    /// <summary>
    /// The resolved path must stay under the source folder, so names such as "..\x.jsonl" are
    /// refused. The loop then checks every ancestor up to the root for reparse points. A missing
    /// file makes GetAttributes throw, which surfaces as an IO error.
    /// </summary>
    static FileStream OpenBundleFile(string source, string relative)
    {   var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(source, relative));
        if (!path.StartsWith(source + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidStoreFileException("Export filenames must stay inside the export folder.");
        for (var probe = path; !string.IsNullOrEmpty(probe); probe = System.IO.Path.GetDirectoryName(probe))
            if ((File.GetAttributes(probe) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidStoreFileException("Export recovery does not follow linked files or folders.");
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// ToDictionary throws ArgumentException when an object repeats a property name, which rejects
    /// ambiguous JSON.
    /// </summary>
    static Dictionary<string, JsonElement> UniqueProperties(JsonElement value) =>
        value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);

    /// <summary>
    /// Builds one parameterized INSERT with quoted column names and reuses it for every line, with
    /// parameters typed from the column type; any type other than BLOB or INTEGER is bound as text.
    /// The reader decodes strict UTF-8 without BOM detection, and leaves the stream open so
    /// VerifyReceipt can hash it afterwards.
    /// </summary>
    static long RestoreTable(SqliteConnection connection, SqliteTransaction tx, string table,
        IReadOnlyList<StoreExporter.ColumnInfo> columns, FileStream input)
    {   using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = $"INSERT INTO \"{table}\" ({string.Join(",", columns.Select(c => "\"" + c.Name + "\""))}) " +
            $"VALUES ({string.Join(",", columns.Select((_, i) => "$v" + i))});";
        foreach (var (column, i) in columns.Select((c, i) => (c, i)))
            command.Parameters.Add("$v" + i, column.Type switch { "BLOB" => SqliteType.Blob,
                "INTEGER" => SqliteType.Integer, _ => SqliteType.Text });
        using var reader = new StreamReader(
            input, new UTF8Encoding(false, true), detectEncodingFromByteOrderMarks: false, -1, leaveOpen: true);
        long count = 0;
        // Each line is one row. An empty or partial line fails JSON parsing, and the count equals
        // the number of lines inserted.
        for (string? line; (line = reader.ReadLine()) is not null; count++)
        {   using var row = JsonDocument.Parse(line);
            var fields = UniqueProperties(row.RootElement);
            // The count check plus the name lookups require the exact column-name set; a missing
            // name throws KeyNotFoundException.
            if (fields.Count != columns.Count) throw new InvalidStoreFileException("Export row columns do not match: " + table);
            for (var i = 0; i < columns.Count; i++)
            {   var column = columns[i]; var value = fields[column.Name];
                // JSON null is stored as NULL for any column, leaving NOT NULL enforcement to
                // SQLite. GetInt64 rejects 1.5 with FormatException and out-of-range numbers
                // likewise. A non-null value for a column of any other declared type is rejected.
                object? stored = value.ValueKind == JsonValueKind.Null ? DBNull.Value : (column.Type, value.ValueKind) switch
                {   ("INTEGER", JsonValueKind.Number) => value.GetInt64(),
                    ("BLOB", JsonValueKind.String) => value.GetBytesFromBase64(),
                    ("TEXT", JsonValueKind.String) => value.GetString(),
                    _ => throw new InvalidStoreFileException("Export cell has the wrong type: " + table + "." + column.Name)
                };
                command.Parameters[i].Value = stored;
            }
            command.ExecuteNonQuery();
        }
        return count;
    }

    /// <summary>
    /// The name is marked as consumed even without receipts. With receipts, a file absent from the
    /// list throws KeyNotFoundException. The hash must be 64 hex characters and byteLength must
    /// equal the file length before the stream is rewound and hashed; the hex comparison ignores
    /// case.
    /// </summary>
    static void VerifyReceipt(FileStream stream, string name,
        Dictionary<string, JsonElement>? receipts, HashSet<string> consumed)
    {   consumed.Add(name);
        if (receipts is null) return;
        var receipt = UniqueProperties(receipts[name]);
        var hash = receipt["sha256"].GetString();
        if (hash is null || hash.Length != 64 || !hash.All(Uri.IsHexDigit) ||
            receipt["byteLength"].GetInt64() != stream.Length)
            throw new InvalidStoreFileException("This export file's check code is unusable: " + name);
        stream.Position = 0;
        if (!hash.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)),
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidStoreFileException("This export file is damaged: " + name);
    }
}
