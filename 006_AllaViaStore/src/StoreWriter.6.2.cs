using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    public CustodyTransaction RecordCustody(CustodyInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // Null text fields pass this step. Each kind's required fields are checked after custody
        // state is read.
        if (input.RequestId == Guid.Empty || input.GageUuid == Guid.Empty ||
            input.Kind is not ("checkout" or "service" or "return" or "void") ||
            new[] { input.Holder, input.Destination, input.JobReference }.Any(v =>
                v?.Length > 240 || v is not null && v.Any(char.IsControl)) ||
            input.Note?.Length > 5000)
            throw new InvalidStoreCommandException("Choose a custody action and use short holder, destination and job names (up to 240 characters).");
        // Passing false gives an immediate transaction, which holds the write lock from the start.
        // The duplicate check and the insert then see the same rows.
        using var tx = connection.BeginTransaction(false);
        DemandRecordAccess(tx, actor, false);
        string id = "custody:" + input.RequestId.ToString("D");
        // The hash covers every serialized input field, including the expected transaction id. Any
        // difference on a replay counts as a conflict, not a retry.
        string hash = AccessPasswords.Subject(System.Text.Json.JsonSerializer.Serialize(input));
        // A repeated request id returns the stored row before the custody checks below run. A
        // retry whose first attempt committed therefore succeeds, even though its own row is now
        // the latest transaction.
        var existing = ReadRows<CustodyTransaction>(tx, false).SingleOrDefault(r => r.RevisionId == id);
        if (existing is not null)
        {
            // Recorder identity must match as well as the request hash, so one account cannot
            // replay or claim another account's request id.
            if (existing.RequestHash != hash || existing.RecorderAccountRevisionId != actor.AccountRevisionId ||
                existing.RecorderWindowsSid != actor.WindowsSid || existing.RecorderMachineName != actor.MachineName)
                throw new InvalidStoreCommandException("This custody request already records different details or a different recorder. It cannot be overwritten.");
            return existing;
        }
        var (revision, view) = StoreReader.ReadCustodyContext(connection, input.GageUuid);
        if (view.LatestTransactionId != input.ExpectedTransactionId)
            throw new InvalidStoreCommandException("Custody changed while this form was open. Refresh and review the current holder; nothing was saved.");
        // Only checkout is stopped by a production block. Service transport is still allowed.
        if (input.Kind == "checkout" && view.ProductionBlockReason is { } block) throw new InvalidStoreCommandException(block);
        if (input.Kind is "checkout" or "service")
        {
            if (view.Checkout is not null) throw new InvalidStoreCommandException("A checkout is already recorded. Return it before recording another.");
            if (string.IsNullOrWhiteSpace(input.Destination) || input.Kind == "checkout" && string.IsNullOrWhiteSpace(input.Holder) || input.Kind == "service" && string.IsNullOrWhiteSpace(input.Note))
                throw new InvalidStoreCommandException("Record the destination and holder for production, or the destination and purpose for service transport.");
        }
        if (input.Kind == "return" && view.Checkout is null)
            throw new InvalidStoreCommandException("No checkout is recorded to return. Historical entries do not establish an outstanding checkout.");
        var latest = view.History.FirstOrDefault();
        // Voids cannot target a void, so corrections never chain.
        if (input.Kind == "void" && (latest is null || latest.Kind == "void" || string.IsNullOrWhiteSpace(input.Note)))
            throw new InvalidStoreCommandException("Only the latest physical transaction can be marked entered in error. Explain the correction; the original will stay in history.");
        string? before = latest?.SupersedesRevisionId;
        // A void carries forward the checkout link of the transaction before the latest. Voiding a
        // return of checkout X therefore leaves X outstanding again. Single throws if that
        // predecessor is not in History.
        string? corrected = before is null ? null : view.History.Single(t => t.RevisionId == before).CheckoutRevisionId;
        var row = new CustodyTransaction
        {
            RevisionId = id, EntityId = "custody:" + revision.GageUuid, ExternalKey = id,
            SupersedesRevisionId = view.LatestTransactionId, GageEntityId = revision.EntityId,
            GageUuid = revision.GageUuid, GageRevisionId = revision.RevisionId, Kind = input.Kind,
            CheckoutRevisionId = input.Kind is "checkout" or "service" ? id : input.Kind == "void" ? corrected : null,
            Holder = Trim(input.Holder), Destination = Trim(input.Destination), JobReference = Trim(input.JobReference),
            ExpectedReturnOn = input.Kind is "checkout" or "service" ? input.ExpectedReturnOn : null,
            Note = Trim(input.Note), RecordedAtUtc = DateTimeOffset.UtcNow, RecordedBy = actor.DisplayName,
            RecorderWindowsSid = actor.WindowsSid, RecorderMachineName = actor.MachineName,
            RecorderAccountRevisionId = actor.AccountRevisionId, RequestHash = hash,
            StatusAtRecording = view.Status, DueDateAtRecording = view.DueDate, DueStateAtRecording = view.DueState,
        };
        string action = StoreSchema.InsertAction(connection, tx, actor, "custody." + input.Kind, "1",
            null, "accepted", row.Note, input.RequestId.ToString("D"));
        InsertValidatedRow(tx, action, row);
        InsertActionTarget(tx, action, "GageRevision", revision.EntityId, revision.RevisionId);
        CommitDomainCommand(tx);
        return row;
    }

    public static ExportBundleRecoveryResult RestoreExportBundle(string directoryPath, string targetPath, ActorSnapshot actor) => RestoreExportBundle(directoryPath, targetPath, actor, null, null);

    internal static ExportBundleRecoveryResult RestoreExportBundle(string directoryPath, string targetPath, ActorSnapshot actor, Action? beforePublish, Action? beforeMigrationCommit = null)
    {
        ValidateActor(actor); ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        string root = System.IO.Path.GetFullPath(directoryPath).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        string target = StorePathGuard.DemandLocal(targetPath); DemandNewRecoveryTarget(target);
        if (root.EndsWith(".partial", StringComparison.OrdinalIgnoreCase)) throw new InvalidStoreFileException("An incomplete export cannot be recovered.");
        if (target.StartsWith(root + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidStoreCommandException("Create the recovered database outside the source export folder.");
        string parent = System.IO.Path.GetDirectoryName(target)!; Directory.CreateDirectory(parent);
        // The temp file sits in the target's folder, so publishing is a rename on the same volume.
        string temp = System.IO.Path.Combine(parent, ".allavia-recovery-" + Guid.NewGuid().ToString("N") + ".partial");
        bool createdTemp = false;
        try
        {
            // The 16 MiB cap is checked before hashing. The manifest hash covers its raw bytes,
            // and the stream is rewound so parsing starts at byte 0.
            using var manifestStream = OpenBundleFile(root, "manifest.json"); if (manifestStream.Length > 16 * 1024 * 1024) throw new InvalidStoreFileException("The export manifest is too large to read safely.");
            string manifestHash = Convert.ToHexString(SHA256.HashData(manifestStream)); manifestStream.Position = 0;
            using var manifest = System.Text.Json.JsonDocument.Parse(manifestStream);
            // ToDictionary throws on a repeated property name. Duplicate JSON keys are therefore
            // rejected instead of the last value winning.
            var m = UniqueProperties(manifest.RootElement);
            if (m["bundleFormat"].GetString() != "allavia.lossless.v1") throw new InvalidStoreFileException("This is not a supported AllaVia export bundle.");
            int sourceSchema = m["schemaVersion"].GetInt32();
            if (sourceSchema is < 1 or > 26)
                throw new InvalidStoreFileException($"Export recovery supports schema versions 1 through 26, not {sourceSchema}. Keep this export; a newer schema requires a compatible newer build.");
            if (m["jsonLinesEncoding"].GetString() != "UTF-8" || m["blobEncoding"].GetString() != "base64") throw new InvalidStoreFileException("The export encoding is not supported.");
            var tableElements = m["tables"].EnumerateArray().ToDictionary(t => UniqueProperties(t)["name"].GetString()!, StringComparer.Ordinal);
            var expected = StoreSchemaManifest.ProtectedTablesAtVersion(sourceSchema);
            // The match holds only if ProtectedTablesAtVersion lists names in ordinal order.
            if (!tableElements.Keys.Order(StringComparer.Ordinal).SequenceEqual(expected)) throw new InvalidStoreFileException("The export must contain every expected table exactly once, with no unknown tables.");
            // Bundles without a files list skip checksum checks. File names are still collected.
            var receipts = m.TryGetValue("files", out var files) ? files.EnumerateArray().ToDictionary(f => UniqueProperties(f)["path"].GetString()!, StringComparer.Ordinal) : null;
            var consumed = new HashSet<string>(StringComparer.Ordinal); var counts = new SortedDictionary<string, long>(StringComparer.Ordinal);
            // CreateNew fails if the name exists. createdTemp is set only afterwards, so cleanup
            // never deletes a file this call did not create.
            using (var created = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            createdTemp = true;
            string recoveryAction;
            using (var target2 = OpenWritable(temp, false))
            {
                using var schemaSource = new SqliteConnection("Data Source=:memory:;Pooling=False");
                schemaSource.Open(); StoreSchema.CreateAtVersion(schemaSource, actor with { AccountRevisionId = null }, sourceSchema);
                // SQLite rejects changing foreign-key enforcement inside a transaction.
                StoreSchema.Execute(target2, null, "PRAGMA foreign_keys=OFF;");
                using (var tx = target2.BeginTransaction())
                {
                    using (var s = schemaSource.CreateCommand())
                    {
                        // Tables are created first, then indexes, then everything else, so every
                        // dependent object finds its table.
                        s.CommandText = "SELECT sql FROM sqlite_schema WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY CASE type WHEN 'table' THEN 0 WHEN 'index' THEN 1 ELSE 2 END, name;";
                        using var r = s.ExecuteReader();
                        while (r.Read()) StoreSchema.Execute(target2, tx, r.GetString(0));
                    }
                    StoreSchema.Execute(target2, tx, $"PRAGMA application_id=1196118868; PRAGMA user_version={sourceSchema};");
                    foreach (string table in expected)
                    {
                        var element = tableElements[table];
                        var columns = StoreExporter.ReadColumns(schemaSource, table);
                        var csvColumns = UniqueProperties(element)["columns"].EnumerateArray().Select(UniqueProperties).ToArray();
                        // The manifest's nullable flag must be the inverse of NotNull, and columns
                        // must match by position.
                        if (csvColumns.Length != columns.Count || csvColumns.Where((c, i) => c["name"].GetString() != columns[i].Name || c["sqliteType"].GetString() != columns[i].Type || c["nullable"].GetBoolean() == columns[i].NotNull).Any())
                            throw new InvalidStoreFileException("Export column definitions do not match the supported schema: " + table);
                        if (UniqueProperties(element)["jsonLines"].GetString() != table + ".jsonl" || UniqueProperties(element)["csv"].GetString() != table + ".csv")
                            throw new InvalidStoreFileException("Export filenames must match their tables.");
                        long expectedRows = UniqueProperties(element)["rowCount"].GetInt64(); if (expectedRows < 0) throw new InvalidStoreFileException("An export row count cannot be negative.");
                        // RestoreTable leaves the stream open, and VerifyReceipt rewinds it. The
                        // same handle is hashed after the rows load.
                        using var stream = OpenBundleFile(root, table + ".jsonl"); counts[table] = RestoreTable(target2, tx, table, columns, stream);
                        if (counts[table] != expectedRows) throw new InvalidStoreFileException("Export row count does not match: " + table);
                        // CSV files are only checksummed, never parsed, but each must exist.
                        VerifyReceipt(stream, table + ".jsonl", receipts, consumed); using var csv = OpenBundleFile(root, table + ".csv"); VerifyReceipt(csv, table + ".csv", receipts, consumed);
                    }
                    ValidateRecoveredContent(target2, tx, root, receipts, consumed, sourceSchema);
                    // The receipt list must name exactly the files read, no more and no fewer.
                    if (receipts is not null && !consumed.SetEquals(receipts.Keys))
                        throw new InvalidStoreFileException("The export checksum list has missing or unexpected files.");
                    tx.Commit();
                }
                StoreSchema.Execute(target2, null, "PRAGMA foreign_keys=ON;");
                StoreFileValidation.ValidateFull(target2);
                StoreSchema.ApplyMigrations(target2, sourceSchema, 26, actor, "store.migrate", beforeMigrationCommit);
                using (var tx2 = target2.BeginTransaction())
                {
                    recoveryAction = StoreSchema.InsertAction(target2, tx2, actor, "store.recover_export", "1",
                        null, "accepted", $"Recovered complete export from schema {sourceSchema} into a new schema 26 database; manifest SHA-256 {manifestHash}{(receipts is null ? "; legacy bundle has no file checksum receipts." : "; file checksum receipts verified.")}");
                    tx2.Commit();
                }
                StoreFileValidation.ValidateFull(target2);
                // Checkpointing and leaving WAL mode put everything in the single file. A plain
                // move of that file then carries all committed data.
                StoreSchema.Execute(target2, null, "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;");
            }
            StoreFileValidation.ValidateFull(temp); beforePublish?.Invoke();
            // The target is checked again because it may have appeared during recovery. Move with
            // overwrite false also refuses an existing file.
            DemandNewRecoveryTarget(target); System.IO.File.Move(temp, target, false);
            return new ExportBundleRecoveryResult(target, 26, counts, receipts is not null, manifestHash, recoveryAction) { SourceSchemaVersion = sourceSchema };
        }
        catch (StoreException) { throw; }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException or FormatException or OverflowException or SqliteException)
        { throw new InvalidStoreFileException("The export is incomplete, malformed, or has invalid relationships. No recovered database was published.", ex); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new StoreIoException("Could not recover the export. Existing databases were not replaced.", ex); }
        finally { if (createdTemp) DeleteNewStoreFiles(temp); }
    }

    private static void DemandNewRecoveryTarget(string target)
    {
        // A leftover -wal or -journal file beside a fresh database would be picked up by SQLite,
        // so any sidecar blocks the target.
        if (new[] { "", "-wal", "-shm", "-journal" }.Any(suffix => Directory.Exists(target + suffix) || File.Exists(target + suffix))) throw new StoreFileAlreadyExistsException(target);
    }
    private static FileStream OpenBundleFile(string source, string relative)
    {
        string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(source, relative));
        if (!full.StartsWith(source + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidStoreFileException("Export filenames must stay inside the export folder.");
        // Every ancestor up to the volume root is checked, not just the export folder. A missing
        // file makes GetAttributes throw before any open.
        for (string p = full; !string.IsNullOrEmpty(p); p = System.IO.Path.GetDirectoryName(p)!)
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new InvalidStoreFileException("Export recovery does not follow linked files or folders.");
        return new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
    }
    private static Dictionary<string, System.Text.Json.JsonElement> UniqueProperties(System.Text.Json.JsonElement value) => value.EnumerateObject().ToDictionary(p => p.Name, p => p.Value, StringComparer.Ordinal);
    private static long RestoreTable(SqliteConnection connection, SqliteTransaction tx, string table, IReadOnlyList<StoreExporter.ColumnInfo> columns, FileStream input)
    {
        using var c = connection.CreateCommand(); c.Transaction = tx;
        c.CommandText = $"INSERT INTO \"{table}\" ({string.Join(",", columns.Select(col => "\"" + col.Name + "\""))}) VALUES ({string.Join(",", columns.Select((_, i) => "$v" + i))});";
        foreach (var column in columns.Select((c, i) => (c, i))) c.Parameters.Add("$v" + column.i, column.c.Type switch { "BLOB" => SqliteType.Blob, "INTEGER" => SqliteType.Integer, _ => SqliteType.Text });
        // Invalid UTF-8 throws instead of being replaced, and leaveOpen keeps the stream for
        // hashing.
        using var reader = new StreamReader(input, new System.Text.UTF8Encoding(false, true), false, -1, true);
        long restored = 0;
        // Each line must be one JSON object. A blank line fails to parse, and an empty file
        // restores zero rows.
        while (reader.ReadLine() is { } line)
        {
            using var json = System.Text.Json.JsonDocument.Parse(line);
            var row = UniqueProperties(json.RootElement);
            // Together with the name lookup below, this rejects extra or renamed properties.
            if (row.Count != columns.Count) throw new InvalidStoreFileException("Export row columns do not match: " + table);
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i]; var value = row[column.Name];
                // Only INTEGER, BLOB and TEXT columns accept non-null cells. GetInt64 rejects
                // fractions and values outside the long range.
                object? parsed = value.ValueKind == System.Text.Json.JsonValueKind.Null ? DBNull.Value : column.Type switch
                {
                    "INTEGER" when value.ValueKind == System.Text.Json.JsonValueKind.Number => value.GetInt64(),
                    "BLOB" when value.ValueKind == System.Text.Json.JsonValueKind.String => value.GetBytesFromBase64(),
                    "TEXT" when value.ValueKind == System.Text.Json.JsonValueKind.String => value.GetString(),
                    _ => throw new InvalidStoreFileException("Export cell has the wrong type: " + table + "." + column.Name)
                };
                c.Parameters[i].Value = parsed;
            }
            c.ExecuteNonQuery(); restored++;
        }
        return restored;
    }
    private static void VerifyReceipt(FileStream stream, string name, Dictionary<string, System.Text.Json.JsonElement>? receipts, HashSet<string> consumed)
    {
        // The name is recorded before the legacy early return, so legacy bundles still list what
        // was read.
        consumed.Add(name);
        if (receipts is null) return;
        var receipt = UniqueProperties(receipts[name]); string? expected = receipt["sha256"].GetString();
        // Comparing byte length first rejects a wrong file without hashing it.
        if (expected is null || expected.Length != 64 || !expected.All(Uri.IsHexDigit) || receipt["byteLength"].GetInt64() != stream.Length) throw new InvalidStoreFileException("Export checksum receipt is invalid: " + name);
        stream.Position = 0;
        if (!expected.Equals(Convert.ToHexString(SHA256.HashData(stream)), StringComparison.OrdinalIgnoreCase)) throw new InvalidStoreFileException("Export file failed its checksum: " + name);
    }
}
