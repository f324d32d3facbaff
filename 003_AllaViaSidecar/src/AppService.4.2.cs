namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    private object CompareImportCopies(
        System.Text.Json.JsonElement parameters,
        string action)
    {
        if (action == "compareImportCopies")
        {
            // Both fields are cleared before comparing, so if the comparison throws, no earlier
            // snapshot or id is left to page through.
            retainedComparison = null;
            retainedComparisonId = null;
            var baseline = AbsoluteRecoveryPath(parameters, "baselinePath");
            var source = AbsoluteRecoveryPath(parameters, "sourcePath");
            var profilePath = AbsoluteRecoveryPath(parameters, "profilePath");
            // The hash is taken from the same bytes that are parsed, so the reported profileSha256
            // always describes the profile actually used.
            var profileBytes = ReadImportProfileBytes(profilePath);
            var profile = ReadImportProfile(profileBytes);

            var comparison = AllaVia.Importing.ImportComparison.Compare(
                baseline,
                source,
                profile);
            retainedComparison = comparison;
            // Every comparison gets a fresh id. Page requests carrying an earlier id then fail
            // with Import.ComparisonExpired.
            retainedComparisonId = Guid.NewGuid().ToString("D");
            return new
            {
                comparisonId = retainedComparisonId,
                baselinePath = baseline,
                sourcePath = source,
                profilePath,
                profileSha256 = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(profileBytes)),
                profileSourceLineage = profile.SourceLineage,
                comparedAt = DateTimeOffset.UtcNow,
                comparison.Areas,
                comparison.LeftSource,
                comparison.RightSource
            };
        }

        // An existing, materialized snapshot is the entire bounded read-model.
        // Changing the filter or reopening the Review screen never reparses,
        // recalculates, or rereads either selected copy.
        if (retainedComparison is null ||
            RequiredString(parameters, "comparisonId") != retainedComparisonId)
        {
            throw new SidecarRequestException(
                "Import.ComparisonExpired",
                "Compare the copies again. This read-only comparison is no longer available.");
        }
        var area = parameters.TryGetProperty(
            "area",
            out var areaProperty) ? areaProperty.GetString() : null;
        var state = parameters.TryGetProperty(
            "state",
            out var stateProperty) ? stateProperty.GetString() : null;
        var search = parameters.TryGetProperty(
            "search",
            out var searchProperty) ? searchProperty.GetString()?.Trim() : null;
        // Null or empty filter values match every row. Search is trimmed first, so a
        // whitespace-only search matches everything. The filtered rows are materialized so that
        // totalCount counts all matches, not just one page.
        var rows = retainedComparison.Differences.Where(row =>
                (string.IsNullOrEmpty(area) || row.Area == area) &&
                (string.IsNullOrEmpty(state) || row.State == state) &&
                (string.IsNullOrEmpty(search) ||
                    row.SourceKey.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    row.Fields.Any(field =>
                        field.Field.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                        field.MappedField?.Contains(search, StringComparison.OrdinalIgnoreCase) == true ||
                        field.Left.Text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true ||
                        field.Right.Text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)))
            .ToArray();
        // A negative offset is clamped to 0. GetInt32 throws on a non-integer. An offset past the
        // end returns no rows but keeps totalCount. For example, with 60 matches and offset 50,
        // rows 50–59 come back.
        var offset = parameters.TryGetProperty(
            "offset",
            out var offsetProperty) ? Math.Max(0, offsetProperty.GetInt32()) : 0;
        return new
        {
            totalCount = rows.Length,
            offset,
            rows = rows.Skip(offset).Take(25).ToArray()
        };
    }
    private object ImportMappingAction(
        System.Text.Json.JsonElement parameters,
        string action)
    {
        if (action == "chooseNewImportProfile")
        {
            return new { path = NativeFileDialogs.ChooseNewImportProfile() };
        }

        var sourcePath = AbsoluteRecoveryPath(parameters, "sourcePath");
        var reader = new AllaVia.ForeignDb.ForeignDatabaseReader();
        var inspection = reader.InspectSchema(sourcePath);

        MappingEdit? loadedEdit = null;
        if (action == "inspectImportSchema" || action == "loadImportProfile")
        {
            if (action == "loadImportProfile")
            {
                // The current edit is dropped before loading, so a failed load leaves no editor
                // state and every earlier editId stops matching.
                mappingEdit = null;
                var profilePath = AbsoluteRecoveryPath(parameters, "profilePath");
                var bytes = ReadImportProfileBytes(profilePath);
                var profile = ReadImportProfile(bytes);
                profile.Validate(null);
                // The parsed document is kept so that members the profile type does not model
                // survive a later save.
                var document = System.Text.Json.Nodes.JsonNode.Parse(bytes)
                    as System.Text.Json.Nodes.JsonObject ?? throw new ArgumentException(
                        "Choose a mapping JSON object.");
                var id = Guid.NewGuid();
                loadedEdit = new MappingEdit(
                    id.ToString("D"), profilePath,
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
                    profile, document);
                mappingEdit = loadedEdit;
            }
            return new
            {
                sourcePath,
                areas = AllaVia.Importing.ImportMappingCatalog.Areas,
                editId = loadedEdit?.Id,
                profile = loadedEdit?.Profile,
                tables = inspection.Tables
                    .Where(table => table is not null && table.Kind == "table" && table.SkippedReason is null)
                    .Select(table => new { table.Name, table.Columns })
                    .ToArray(),
                skippedObjects = inspection.Tables
                    .Where(table => table.SkippedReason is not null)
                    .Select(table => new { table.Name, reason = table.SkippedReason })
                    .ToArray()
            };
        }

        // New and Edit both publish a replacement full document. The sidecar
        // validates every binding here; the UI can submit only structured data.
        if (parameters.TryGetProperty(
            "editId", out var editIdProperty) &&
            editIdProperty.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            // An editId is accepted only for the most recent load, and only if the file's hash
            // still matches the hash taken at load time.
            loadedEdit = mappingEdit;
            if (loadedEdit is null || loadedEdit.Id != editIdProperty.GetString())
            {
                throw new ArgumentException(
                    "This mapping editor is no longer current. Load the original mapping again.");
            }

            var current = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                ReadImportProfileBytes(loadedEdit.Path)));
            if (current != loadedEdit.Sha256)
            {
                throw new ArgumentException(
                    "The original mapping changed after it was loaded. Load it again before saving a copy; nothing was replaced.");
            }
        }

        var tables = System.Text.Json.JsonSerializer.Deserialize<
            Dictionary<string, AllaVia.Importing.ImportTableBinding>>(
            parameters.GetProperty("tables"),
            Protocol.JsonOptions) ?? throw new ArgumentException(
                "Select explicit source table and field bindings.");
        // An edit keeps the loaded lineage. A new mapping gets a fresh one.
        var profileToValidate = new AllaVia.Importing.ImportProfile
        {
            SourceLineage = loadedEdit?.Profile.SourceLineage ?? Guid.NewGuid(),
            DisplayName = RequiredString(parameters, "displayName"),
            ShopTimeZoneId = RequiredString(parameters, "timeZoneId"),
            Tables = tables
        };
        profileToValidate.Validate(null);

        var removed = new HashSet<(string Area, string Field)>();
        var removedBindings = parameters.TryGetProperty(
            "removedBindings",
            out var removedProperty)
            ? System.Text.Json.JsonSerializer.Deserialize<MappingRemoval[]>(
                removedProperty, Protocol.JsonOptions) ?? []
            : [];
        // A removal is accepted only when editing. It must name an area that is both posted and
        // original, and a field that the original had. That field must not be a catalog field,
        // must not be posted again, and must not be repeated. An area missing from the catalog
        // makes Single throw.
        foreach (var removal in removedBindings)
        {
            if (removal is null ||
                loadedEdit is null ||
                !profileToValidate.Tables.TryGetValue(removal.Area, out var posted) ||
                !loadedEdit.Profile.Tables.TryGetValue(removal.Area, out var original) ||
                !original.Fields.ContainsKey(removal.Field) ||
                AllaVia.Importing.ImportMappingCatalog.Areas.Single(area => area.Key == removal.Area)
                    .Fields.Any(field => field.Key == removal.Field) ||
                posted.Fields.ContainsKey(removal.Field) ||
                !removed.Add((removal.Area, removal.Field)))
            {
                throw new ArgumentException(
                    "Explicit removal must name one original additional binding in a selected category, without also mapping it.");
            }
        }

        // Preserve every retained additional binding unless the user
        // explicitly removes it.
        foreach (var (area, posted) in profileToValidate.Tables)
        {
            var supported = AllaVia.Importing.ImportMappingCatalog.Areas.Single(item =>
                item.Key == area).Fields.Select(field => field.Key)
                    .ToHashSet(StringComparer.Ordinal);
            var priorFields = loadedEdit?.Profile.Tables.GetValueOrDefault(area)?.Fields;
            // A field outside the catalog is allowed only if the loaded profile already had it in
            // this area.
            if (posted.Fields.Keys.Any(field =>
                    !supported.Contains(field) && priorFields?.ContainsKey(field) != true))
            {
                throw new ArgumentException(
                    $"The {area} mapping contains an unsupported AllaVia field.");
            }

            if (priorFields is not null)
            {
                foreach (var retained in priorFields.Where(field =>
                    !supported.Contains(field.Key) && !removed.Contains((area, field.Key))))
                {
                    // TryAdd lets a posted value win over the retained one.
                    posted.Fields.TryAdd(retained.Key, retained.Value);
                }
            }
        }

        // An edit starts from a deep clone, so the cached document stays untouched and a failed
        // save can be retried.
        var editDocument = loadedEdit is null
            ? System.Text.Json.JsonSerializer.SerializeToNode(
                profileToValidate, Protocol.JsonOptions)!.AsObject()
            : (System.Text.Json.Nodes.JsonObject)loadedEdit.Document.DeepClone();
        // Top-level data is replaced wholesale; every other profile member
        // remains as loaded.
        Set(editDocument, "displayName", System.Text.Json.Nodes.JsonValue.Create(
            profileToValidate.DisplayName));
        Set(editDocument, "shopTimeZoneId", System.Text.Json.Nodes.JsonValue.Create(
            profileToValidate.ShopTimeZoneId));
        var editTables = editDocument[
            Property(editDocument, "tables")] as System.Text.Json.Nodes.JsonObject;
        var submittedTables = new System.Text.Json.Nodes.JsonObject();
        foreach (var (area, posted) in profileToValidate.Tables)
        {
            // Each posted area starts from a clone of its loaded object, so its other members are
            // kept. Areas that are not posted are dropped, because the whole tables object is
            // replaced.
            var table = editTables?[area]?.DeepClone() as System.Text.Json.Nodes.JsonObject
                ?? new System.Text.Json.Nodes.JsonObject();
            Set(table, "table", System.Text.Json.Nodes.JsonValue.Create(posted.Table));
            Set(table, "fields", System.Text.Json.JsonSerializer.SerializeToNode(
                posted.Fields, Protocol.JsonOptions));
            submittedTables[area] = table;
        }
        Set(editDocument, "tables", submittedTables);

        var candidate = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            editDocument, Protocol.JsonOptions);
        // The limit is 8 × 1024 × 1024 = 8,388,608 serialized bytes.
        if (candidate.Length > 8 * 1024 * 1024)
        {
            throw new ArgumentException("The mapping exceeds the supported size.");
        }
        // The exact bytes about to be written are re-parsed and checked against the inspected
        // source schema.
        profileToValidate = ReadImportProfile(candidate);
        profileToValidate.Validate(inspection);
        var destination = AbsoluteRecoveryPath(parameters, "path");
        if (!string.Equals(
            System.IO.Path.GetExtension(destination),
            ".json",
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Choose a new mapping filename ending in .json.");
        }

        var destinationDirectory = System.IO.Path.GetDirectoryName(destination)!;
        AllaVia.Importing.ImportFiles.Resolve(
            destinationDirectory,
            System.IO.Path.GetFileName(destination));
        if (!System.IO.Directory.Exists(destinationDirectory))
        {
            throw new ArgumentException("Choose an existing local folder for the mapping.");
        }
        // This check only gives an early message. The no-overwrite Move below is what actually
        // prevents replacing a file that appears later.
        if (System.IO.File.Exists(destination) || System.IO.Directory.Exists(destination))
        {
            throw new System.IO.IOException(
                "This mapping path already exists. Reuse it for repeat import, or choose a different filename. Nothing was replaced.");
        }

        // Stage and flush the complete mapping in a private no-overwrite
        // temporary, recheck the original, then move it into place without
        // overwriting.
        var temporaryPath = System.IO.Path.Combine(
            destinationDirectory,
            ".mapping-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new System.IO.FileStream(
                temporaryPath,
                System.IO.FileMode.CreateNew,
                System.IO.FileAccess.Write,
                System.IO.FileShare.None))
            {
                stream.Write(candidate);
                // Flush(true) pushes the data to disk before the file becomes visible under its
                // final name.
                stream.Flush(true);
            }
            // The original is hashed again immediately before publishing, to catch changes made
            // while the copy was being written.
            if (loadedEdit is not null)
            {
                var current = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    ReadImportProfileBytes(loadedEdit.Path)));
                if (current != loadedEdit.Sha256)
                {
                    throw new ArgumentException(
                        "The original mapping changed before publication. Load it again; no edited copy was published.");
                }
            }
            System.IO.File.Move(temporaryPath, destination, false);
        }
        finally
        {
            try
            {
                // After a successful Move the temporary file no longer exists, so only a failed
                // path deletes anything here. Cleanup errors are logged rather than thrown, so
                // they never mask the original exception.
                if (System.IO.File.Exists(temporaryPath))
                {
                    System.IO.File.Delete(temporaryPath);
                }
            }
            catch (System.IO.IOException)
            {
                Console.Error.WriteLine("Mapping temporary-file cleanup deferred.");
            }
            catch (UnauthorizedAccessException)
            {
                Console.Error.WriteLine("Mapping temporary-file cleanup deferred.");
            }
        }

        return new
        {
            path = destination,
            sourceLineage = profileToValidate.SourceLineage,
            sourcePath
        };
    }

    // Resolves a member name case-insensitively, rejecting duplicates.
    private static string Property(
        System.Text.Json.Nodes.JsonObject document,
        string name)
    {
        // Member names match case-insensitively. More than one match is rejected. With no match,
        // the given name is used, so Set adds a new member spelled that way.
        var matches = document.Select(item => item.Key).Where(key =>
            key.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (matches.Length > 1)
        {
            throw new ArgumentException(
                "This mapping has ambiguous duplicate property names. Its original file was not changed.");
        }
        return matches.SingleOrDefault() ?? name;
    }
    private static void Set(
        System.Text.Json.Nodes.JsonObject document,
        string name,
        System.Text.Json.Nodes.JsonNode? value)
    {
        document[Property(document, name)] = value;
    }
    private string ImportReviewPath =>
        System.IO.Path.Combine(backupStateDirectory, "pending-import-review.json");
}
