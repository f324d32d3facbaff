using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Append-only writer for issuance, ingestion, settings and status rules.</summary>
public sealed partial class StoreWriter : IDisposable
{
    public string Path { get; }

    public static StoreWriter Create(string path, ActorSnapshot actor)
    {
        return Create(path, actor, null);
    }

    internal static StoreWriter Create(string path, ActorSnapshot actor, IStorePathProbe pathProbe)
    {
        ValidateActor(actor);
        // The path check runs before any file is touched, so a rejected path never leaves a file
        // behind.
        var fullPath = StorePathGuard.DemandLocal(path, pathProbe);
        // An existing file is never overwritten or reused; Create only makes a fresh store.
        if (File.Exists(fullPath))
        {
            throw new StoreFileAlreadyExistsException(fullPath);
        }

        // SQLite does not create missing parent directories.
        var directory = System.IO.Path.GetDirectoryName(fullPath);
        // GetDirectoryName returns null or empty for a root or bare name, and both are rejected
        // here before anything is written.
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidStoreCommandException(
                "The store path must have a parent directory.");
        }

        try
        {
            Directory.CreateDirectory(directory);
            var connection = OpenWritable(fullPath, create: true);

            // From here on a failure must not leave a half-built store that a later Open would
            // accept.
            try
            {
                StoreSchema.CreateCurrent(connection, actor);
                StoreFileValidation.ValidateFull(connection);
                return new StoreWriter(fullPath, connection);
            }
            catch
            {
                // The connection is disposed before the files are deleted so SQLite no longer
                // holds them open, then the original exception is rethrown unchanged.
                connection.Dispose();
                DeleteNewStoreFiles(fullPath);
                throw;
            }
        }
        catch (StoreException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            // This also covers failures in CreateDirectory and OpenWritable, which happen before
            // the inner cleanup exists. Deletion can therefore run a second time for the same
            // failure.
            DeleteNewStoreFiles(fullPath);
            throw new StoreIoException(
                $"Could not create store '{fullPath}'.",
                exception);
        }
    }

    public static StoreWriter Open(string path, ActorSnapshot migrationActor)
    {
        return Open(path, migrationActor, null);
    }

    internal static StoreWriter Open(
        string path,
        ActorSnapshot migrationActor,
        IStorePathProbe pathProbe)
    {
        // Opening may apply idempotent migrations and therefore needs an actor
        // even when the caller only wants to perform ordinary lookups.
        ValidateActor(migrationActor);
        var fullPath = StorePathGuard.DemandLocal(path, pathProbe);
        if (!File.Exists(fullPath))
        {
            throw new StoreFileNotFoundException(fullPath);
        }

        // The file is validated before any migration, and the returned schema version decides the
        // next step. For example, 24 is migrated to 26, 26 opens as is, and 27 is refused rather
        // than written by older code.
        var version = StoreFileValidation.ValidateForOpen(fullPath);
        if (version > 26)
        {
            throw new FutureStoreSchemaException(version, 26);
        }

        if (version < 26)
        {
            // Migration works on the path and finishes before the writable connection below is
            // opened.
            StoreMigrator.MigrateToCurrent(fullPath, migrationActor);
        }

        try
        {
            var connection = OpenWritable(fullPath, create: false);
            return new StoreWriter(fullPath, connection);
        }
        catch (StoreException)
        {
            throw;
        }
        catch (SqliteException exception)
        {
            throw new InvalidStoreFileException(
                $"Could not open AllaVia store '{fullPath}'.",
                exception);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new StoreIoException(
                $"Could not open AllaVia store '{fullPath}'.",
                exception);
        }
    }

    /// <summary>Save company/report settings and optional numbering changes.</summary>
    /// <remarks>
    /// A command is one SQLite transaction: failure leaves settings and
    /// numbering untouched. Issued certificates are never mutated.
    /// </remarks>
    public ShopRevision SaveShopSettings(
        ShopSettingsInput input,
        ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // Both values come from reopening the settings. Without them there is no request to make
        // idempotent and no revision to check staleness against.
        if (input.RequestId == Guid.Empty ||
            string.IsNullOrWhiteSpace(input.ExpectedRevisionId))
        {
            throw new InvalidStoreCommandException(
                "Reopen company/report settings before saving.");
        }

        var displayName = StoreReader.NormalizeRequiredText(
            input.DisplayName,
            200,
            "Shop name",
            required: false) ?? throw new InvalidStoreCommandException("Enter a shop name.");
        var legalName = StoreReader.NormalizeRequiredText(
            input.LegalName,
            200,
            "Legal name",
            required: false);
        var certificateStatement = StoreReader.NormalizeRequiredText(
            input.CertificateStatement,
            5000,
            "Calibration report wording",
            required: true);
        var failureStatement = StoreReader.NormalizeRequiredText(
            input.FailureStatement,
            5000,
            "Failed-result wording",
            required: true);
        // A new logo and a removal request contradict each other, so neither is applied.
        if (input.LogoPng is not null && input.RemoveLogo)
        {
            throw new InvalidStoreCommandException(
                "Replace or remove the logo, not both.");
        }

        if (input.LogoPng is not null)
        {
            CompanyLogos.ValidatePng(input.LogoPng);
        }

        // Convert.ToHexString yields 64 uppercase hex characters for a SHA-256. The attachment ID
        // below is built from it, so identical logo bytes always map to the same attachment ID.
        var logoSha256 = input.LogoPng is null
            ? null
            : Convert.ToHexString(SHA256.HashData(input.LogoPng));
        var nextCertificateNumber = input.CertificateNumbering is null
            ? (long?)null
            : StoreReader.ValidateCertificateNumbering(input.CertificateNumbering);
        var nextGageNumber = input.GageNumbering is null
            ? (long?)null
            : StoreReader.ValidateNumbering(input.GageNumbering, "Gage");
        // This text is stored as the audit reason. A retry must produce exactly the same text,
        // including the reconciliation summary, or the replay check below rejects it.
        var resultMessage = input.CertificateResolution is null
            ? "Saved company/report settings. Calibration facts, existing certificates, license ownership and scheduling are unchanged."
            : "Saved company/report settings. Calibration facts, existing certificates, license ownership and scheduling are unchanged. Certificate numbering reconciled: " +
              StoreReader.ValidateSequenceResolution(
                  input.CertificateResolution,
                  input.CertificateNumbering!);
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, actor, recoveryMode: true);
        var existingRows = ReadRows<ShopRevision>(transaction, current: false);
        // Single throws unless exactly one current shop revision exists.
        var current = ReadCurrentRows<ShopRevision>(transaction).Single();
        // The expected revision is looked up among all revisions, not only the current one. This
        // lets a replay or a stale-window save be told apart below instead of failing here.
        var previous = existingRows
            .SingleOrDefault(row =>
                row.RevisionId == input.ExpectedRevisionId &&
                row.EntityId == current.EntityId) ??
            throw new InvalidStoreCommandException(
                "These shop settings no longer match the database. Reload and review your changes.");
        // The revision ID is derived only from the request ID, so a retried Save finds its own
        // earlier row instead of creating a second generation.
        var revisionId = $"shop-settings:{input.RequestId:D}";
        // Fields not listed here, such as EntityId, are carried over from the revision the user
        // opened.
        var next = previous with
        {
            RevisionId = revisionId,
            SupersedesRevisionId = previous.RevisionId,
            DisplayName = displayName,
            LegalName = legalName,
            // Removing the logo always clears provenance. Supplying a new PNG
            // replaces it; otherwise this editor preserves the existing versioned
            // attachment reference exactly instead of silently dropping it.
            LogoContentSha256 = input.RemoveLogo
                ? null
                : (logoSha256 ?? previous.LogoContentSha256),
            CertificateStatement = certificateStatement,
            FailureStatement = failureStatement
        };
        var allNumberRows = ReadRows<NumberSequenceRevision>(transaction, current: false);
        var existingSequence = allNumberRows.SingleOrDefault(
            s => s.RevisionId == $"{revisionId}:numbering");
        var existingGageSequence = allNumberRows.SingleOrDefault(
            s => s.RevisionId == $"{revisionId}:gage-numbering");
        var retiredPrefix = $"{revisionId}:retire:";
        var existingRetirements = allNumberRows
            .Where(s => s.RevisionId.StartsWith(
                retiredPrefix,
                StringComparison.Ordinal))
            .ToArray();
        var existingSettings = existingRows
            .SingleOrDefault(s => s.RevisionId == revisionId);
        // This request already committed. The replay must match it exactly: the same record, still
        // the current revision, the same person and the same audit text. Nothing is written again.
        if (existingSettings is not null)
        {
            using var owner = connection.CreateCommand();
            owner.Transaction = transaction;
            owner.CommandText =
                """
                SELECT a.actor_windows_sid, a.actor_account_revision_id, a.reason
                FROM shop_revision s
                JOIN action_log a ON a.command_id=s.command_id
                WHERE s.revision_id=$id
                """;
            owner.Parameters.AddWithValue("$id", revisionId);
            using var ownerReader = owner.ExecuteReader();
            if (existingSettings != next ||
                current.RevisionId != revisionId ||
                !ownerReader.Read() ||
                ownerReader.GetString(0) != actor.WindowsSid ||
                (ownerReader.IsDBNull(1) ? null : ownerReader.GetString(1)) != actor.AccountRevisionId ||
                ownerReader.GetString(2) != resultMessage)
            {
                throw new InvalidStoreCommandException(
                    "This Save was already used or newer shop settings exist. Reload and review before saving again.");
            }
            // With no certificate numbering in the request, no numbering row may exist under this
            // request ID. With numbering, the stored row must match every field.
            if (input.CertificateNumbering is null
                    ? existingSequence is not null
                    : existingSequence is null ||
                      existingSequence.SupersedesRevisionId !=
                          input.CertificateNumbering.ExpectedRevisionId ||
                      existingSequence.Prefix != input.CertificateNumbering.Prefix ||
                      existingSequence.PadWidth != input.CertificateNumbering.PadWidth ||
                      existingSequence.NextValue != nextCertificateNumber)
            {
                throw new InvalidStoreCommandException(
                    "This Save was already used with different certificate numbering. Reload and review before saving again.");
            }
            if (input.GageNumbering is null
                    ? existingGageSequence is not null
                    : existingGageSequence is null ||
                      existingGageSequence.SupersedesRevisionId !=
                          input.GageNumbering.ExpectedRevisionId ||
                      existingGageSequence.Prefix != input.GageNumbering.Prefix ||
                      existingGageSequence.PadWidth != input.GageNumbering.PadWidth ||
                      existingGageSequence.NextValue != nextGageNumber)
            {
                throw new InvalidStoreCommandException(
                    "This Save was already used with different gage numbering. Reload and review before saving again.");
            }
            // Retirement rows must be certificate rows marked retired. They must cover exactly the
            // expected revisions other than the one the numbering input itself expected.
            if (input.CertificateResolution is null
                    ? existingRetirements.Length != 0
                    : existingRetirements.Any(
                          s => s.IsRetired != true ||
                               s.Purpose != "certificate") ||
                      !existingRetirements
                          .Select(s => s.SupersedesRevisionId)
                          .ToHashSet(StringComparer.Ordinal)
                          .SetEquals(input.CertificateResolution.ExpectedRevisionIds
                              .Where(r => r != input.CertificateNumbering!.ExpectedRevisionId)))
            {
                throw new InvalidStoreCommandException(
                    "This Save was already used with a different numbering reconciliation. Reload and review before saving again.");
            }
            return existingSettings;
        }

        // A stale second window or rapid second click must not create another
        // shop/numbering generation.
        if (current.RevisionId != previous.RevisionId)
        {
            throw new InvalidStoreCommandException(
                "Company/report settings changed after you opened them. Your draft is kept; reload and review before saving.");
        }

        // Only the certificate sequence can reconcile several expected revisions into one.
        NumberSequenceRevision? sequence = null;
        if (input.CertificateNumbering is not null)
        {
            sequence = StoreReader.ReviewedCertificateSequence(
                ReadCurrentRows<NumberSequenceRevision>(transaction),
                input.CertificateNumbering,
                input.CertificateResolution);
            // This check runs inside the same transaction the inserts use.
            StoreReader.FindAvailableCertificateNumber(
                connection,
                transaction,
                input.CertificateNumbering.Prefix,
                input.CertificateNumbering.PadWidth,
                nextCertificateNumber!.Value);
        }
        NumberSequenceRevision? gageSequence = null;
        if (input.GageNumbering is not null)
        {
            gageSequence = StoreReader.NumberingSequence(
                ReadCurrentRows<NumberSequenceRevision>(transaction),
                "gage");
            // When no gage sequence exists yet, the null-conditional makes this pass only if the
            // input also expected none.
            if (gageSequence?.RevisionId != input.GageNumbering.ExpectedRevisionId)
            {
                throw new InvalidStoreCommandException(
                    "Gage numbering changed after you opened Settings. Your draft is kept; reload and review before saving.");
            }
            StoreReader.FindAvailableGageNumber(
                connection,
                transaction,
                input.GageNumbering.Prefix,
                input.GageNumbering.PadWidth,
                nextGageNumber!.Value);
        }

        // A request ID is also an explicit save transaction. Do not turn an
        // unchanged form into endless audit generations.
        if (input.CertificateNumbering is null &&
            input.GageNumbering is null &&
            (next with
            {
                RevisionId = previous.RevisionId,
                SupersedesRevisionId = previous.SupersedesRevisionId
            } == previous))
        {
            // Nothing was written. Disposing the transaction without a commit rolls it back, and a
            // retry of an unchanged form takes this path again.
            return previous;
        }

        // The action row comes first because every row and target below is tied to its command ID.
        var commandId = StoreSchema.InsertAction(
            connection,
            transaction,
            actor,
            "shop.settings",
            "1",
            targetId: null,
            outcome: "accepted",
            reason: resultMessage,
            correlationId: input.RequestId.ToString("D"));
        // The attachment goes in before the shop revision that refers to its hash.
        if (input.LogoPng is not null)
        {
            var attachmentId = $"company-logo:{logoSha256}";
            InsertRow(
                transaction,
                commandId,
                typeof(AttachmentContent),
                new AttachmentContent
                {
                    RevisionId = attachmentId,
                    EntityId = attachmentId,
                    ExternalKey = attachmentId,
                    ContentSha256 = logoSha256!,
                    Bytes = input.LogoPng,
                    ByteLength = input.LogoPng.Length
                },
                validateReferences: true);
        }
        InsertValidatedRow(transaction, commandId, next);
        if (input.CertificateResolution is not null)
        {
            // Every reviewed revision except the one the new numbering row supersedes is retired.
            // Each retirement ID is the prefix plus the old ID, for example
            // "shop-settings:<request>:retire:<old revision>", which is the form the replay check
            // searches for.
            foreach (var retired in allNumberRows
                .Where(s =>
                    input.CertificateResolution.ExpectedRevisionIds.Contains(s.RevisionId) &&
                    s.RevisionId != sequence!.RevisionId))
            {
                var retirement = retired with
                {
                    RevisionId = $"{retiredPrefix}{retired.RevisionId}",
                    SupersedesRevisionId = retired.RevisionId,
                    ShopRevisionId = revisionId,
                    IsRetired = true
                };
                InsertValidatedRow(transaction, commandId, retirement);
                InsertActionTarget(
                    transaction,
                    commandId,
                    nameof(NumberSequenceRevision),
                    retirement.EntityId,
                    retirement.RevisionId);
            }
        }
        if (input.CertificateNumbering is not null)
        {
            // This ID matches the lookup used for replays. Without an earlier sequence, the row
            // starts a new entity keyed by its own ID and allows gaps.
            var sequenceId = $"{revisionId}:numbering";
            InsertValidatedRow(
                transaction,
                commandId,
                new NumberSequenceRevision
                {
                    RevisionId = sequenceId,
                    EntityId = sequence?.EntityId ?? sequenceId,
                    ExternalKey = sequence?.ExternalKey ?? sequenceId,
                    SupersedesRevisionId = sequence?.RevisionId,
                    ShopRevisionId = revisionId,
                    Purpose = "certificate",
                    Prefix = input.CertificateNumbering.Prefix,
                    PadWidth = input.CertificateNumbering.PadWidth,
                    NextValue = nextCertificateNumber!.Value,
                    GapsAllowed = sequence?.GapsAllowed ?? true
                });
            InsertActionTarget(
                transaction,
                commandId,
                nameof(NumberSequenceRevision),
                sequence?.EntityId ?? sequenceId,
                sequenceId);
        }
        // Record the company revision as a target regardless of the number
        // generation so the change log never silently shows "Targets: none"
        // after this successful command.
        InsertActionTarget(
            transaction,
            commandId,
            nameof(ShopRevision),
            next.EntityId,
            next.RevisionId);
        if (input.GageNumbering is not null)
        {
            var sequenceId = $"{revisionId}:gage-numbering";
            InsertValidatedRow(
                transaction,
                commandId,
                new NumberSequenceRevision
                {
                    RevisionId = sequenceId,
                    EntityId = gageSequence?.EntityId ?? sequenceId,
                    ExternalKey = gageSequence?.ExternalKey ?? sequenceId,
                    SupersedesRevisionId = gageSequence?.RevisionId,
                    ShopRevisionId = revisionId,
                    Purpose = "gage",
                    Prefix = input.GageNumbering.Prefix,
                    PadWidth = input.GageNumbering.PadWidth,
                    NextValue = nextGageNumber!.Value,
                    GapsAllowed = gageSequence?.GapsAllowed ?? true
                });
            InsertActionTarget(
                transaction,
                commandId,
                nameof(NumberSequenceRevision),
                gageSequence?.EntityId ?? sequenceId,
                sequenceId);
        }
        // The commit is the last step. Any exception before it disposes an uncommitted
        // transaction, so settings and numbering stay as they were.
        CommitDomainCommand(transaction);
        return next;
    }

    /// <summary>Create or revise a saved setup without changing gages.</summary>
    /// <remarks>
    /// A template stores only the name, description and one saved source
    /// gage setup.
    /// </remarks>
    /// <exception cref="InvalidStoreCommandException">
    /// Invalid template text, stale or duplicate expected data was supplied, or
    /// identical retry used a different request.
    /// </exception>
    public ShopTemplateRevision SaveShopTemplate(
        ShopTemplateInput input,
        ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // A null description passes, because a null length compared with 4000 is false.
        if (input.RequestId == Guid.Empty ||
            string.IsNullOrWhiteSpace(input.Name) ||
            input.Name.Length > 160 ||
            input.Name.Any(char.IsControl) ||
            input.Description?.Length > 4000 ||
            string.IsNullOrWhiteSpace(input.SourceGageRevisionId))
        {
            throw new InvalidStoreCommandException(
                "Enter a template name (up to 160 characters), optional description (4,000) and a saved source gage.");
        }

        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, actor, input.IsRetired);
        var rows = ReadRows<ShopTemplateRevision>(transaction, current: false);
        ShopTemplateRevision? previous = null;
        if (input.ExpectedRevisionId is not null)
        {
            previous = rows.SingleOrDefault(
                t => t.RevisionId == input.ExpectedRevisionId) ??
                throw new InvalidStoreCommandException(
                    "The template version is missing. Reload before saving.");
        }
        // As with shop settings, the request ID alone fixes the revision ID, so a retry lands on
        // the same row.
        var revisionId = "shop-template:" + input.RequestId.ToString("D");
        var next = new ShopTemplateRevision
        {
            RevisionId = revisionId,
            EntityId = previous?.EntityId ?? revisionId,
            ExternalKey = previous?.ExternalKey ?? revisionId,
            SupersedesRevisionId = previous?.RevisionId,
            Name = input.Name.Trim(),
            Description = string.IsNullOrWhiteSpace(input.Description)
                ? null
                : input.Description.Trim(),
            SourceGageRevisionId = input.SourceGageRevisionId,
            IsRetired = input.IsRetired
        };
        // A replay returns the stored template without writing a second audit entry. The record
        // must be equal in every field, including the retired flag.
        var existing = rows.SingleOrDefault(t => t.RevisionId == revisionId);
        if (existing is not null)
        {
            if (existing != next)
            {
                throw new InvalidStoreCommandException(
                    "This request already saved different template details. Reload before trying again.");
            }
            return existing;
        }
        // Only one revision may supersede a given template revision. Saving against an already
        // superseded one would fork its history.
        if (previous is not null &&
            rows.Any(t => t.SupersedesRevisionId == previous.RevisionId))
        {
            throw new InvalidStoreCommandException(
                "This template changed while you were editing. Keep your draft and reload before saving.");
        }
        // Retirement is final, so no later revision may follow a retired template.
        if (previous?.IsRetired == true)
        {
            throw new InvalidStoreCommandException(
                "This template is retired. It cannot be changed or reactivated; save a new template instead.");
        }
        if (input.IsRetired)
        {
            // A template cannot be created already retired, and retiring cannot change its name,
            // description or source.
            if (previous is null ||
                next.Name != previous.Name ||
                next.Description != previous.Description ||
                next.SourceGageRevisionId != previous.SourceGageRevisionId)
            {
                throw new InvalidStoreCommandException(
                    "Retire the current saved template without changing its setup or name.");
            }
        }

        var gageRows = ReadRows<GageRevision>(transaction, current: false);
        var sourceGage = gageRows.SingleOrDefault(
            g => g.RevisionId == input.SourceGageRevisionId) ??
            throw new InvalidStoreCommandException("The saved source gage is missing.");
        // A source may be reused by independent templates. A newly pinned
        // source is stale when some gage revision already supersedes it.
        if (previous?.SourceGageRevisionId != sourceGage.RevisionId &&
            gageRows.Any(g => g.SupersedesRevisionId == sourceGage.RevisionId))
        {
            throw new InvalidStoreCommandException(
                "The source gage changed. Reload its saved setup before creating or updating the template.");
        }
        var commandId = StoreSchema.InsertAction(
            connection,
            transaction,
            actor,
            input.IsRetired
                ? "shop.template.retire"
                : previous is null
                    ? "shop.template.create"
                    : "shop.template.revise",
            "1",
            null,
            "accepted",
            $"Template: {next.Name}. Pinned saved setup; gages and calibration history are unchanged.",
            input.RequestId.ToString("D"));
        InsertValidatedRow(transaction, commandId, next);
        InsertActionTarget(
            transaction,
            commandId,
            nameof(ShopTemplateRevision),
            next.EntityId,
            next.RevisionId);
        // The pinned source gage is recorded as a target so the change log shows which setup the
        // template used.
        InsertActionTarget(
            transaction,
            commandId,
            nameof(GageRevision),
            sourceGage.EntityId,
            sourceGage.RevisionId);
        CommitDomainCommand(transaction);
        return next;
    }

    /// <summary>Revise the durable saved graph for due-list inclusion.</summary>
    /// <remarks>
    /// The command appends one status-rule revision pinned to a just-reviewed
    /// impact set and dates each affected gage. A stale review leaves the
    /// current settings and schedule untouched; retrying the same request
    /// returns the original rule.
    /// </remarks>
    /// <exception cref="InvalidStoreCommandException">
    /// Bad input, stale impact set or identical retry for another request.
    /// </exception>
    public StatusDefinitionRevision SaveStatusRule(
        StatusRuleInput input,
        string reviewHash,
        ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, actor, recoveryMode: true);
        // The rule revision ID comes from the request ID, so a retry finds the rule it already
        // wrote.
        var revisionId = $"status-rule:{input.RequestId:D}";
        // The correlation ID binds the request to its exact input and reviewed impact.
        var appendedReviewHash = AccessPasswords.Subject(
            JsonSerializer.Serialize(new { input, reviewHash }));
        var sameDayCorrelationId = $"{input.RequestId:D}:{appendedReviewHash}";
        var existingRule = ReadRows<StatusDefinitionRevision>(
                transaction,
                current: false)
            .SingleOrDefault(s => s.RevisionId == revisionId);
        // The replay check runs before a fresh review, so a genuine retry returns the original
        // rule even if the impact has changed since it was saved.
        if (existingRule is not null)
        {
            using var owner = connection.CreateCommand();
            owner.Transaction = transaction;
            owner.CommandText =
                """
                SELECT a.correlation_id, a.actor_windows_sid, a.actor_account_revision_id, a.machine_name
                FROM status_definition_revision s
                JOIN action_log a ON a.command_id=s.command_id
                WHERE s.revision_id=$id
                """;
            owner.Parameters.AddWithValue("$id", revisionId);
            using var ownerReader = owner.ExecuteReader();
            // A replay must match the correlation ID, Windows SID, account revision and machine
            // name of the original action.
            if (!ownerReader.Read() ||
                ownerReader.GetString(0) != sameDayCorrelationId ||
                ownerReader.GetString(1) != actor.WindowsSid ||
                (ownerReader.IsDBNull(2) ? null : ownerReader.GetString(2)) != actor.AccountRevisionId ||
                ownerReader.GetString(3) != actor.MachineName)
            {
                throw new InvalidStoreCommandException(
                    "This status-rule request was already recorded with different details or a different person. Its history cannot be overwritten.");
            }
            return existingRule;
        }
        // The impact is recomputed, and nothing is written unless it hashes to exactly what the
        // user reviewed.
        var review = StoreReader.ReviewStatusRule(connection, input);
        if (review.ReviewHash != reviewHash)
        {
            throw new InvalidStoreCommandException(
                "The affected gages or work changed. Review the rule again; nothing was saved.");
        }
        var current = review.Before.Definition;
        // Only due-list participation changes; every other field of the current definition is
        // carried over.
        var next = current with
        {
            RevisionId = revisionId,
            SupersedesRevisionId = current.RevisionId,
            ParticipatesInDueList = input.ParticipatesInDueList
        };
        var commandId = StoreSchema.InsertAction(
            connection,
            transaction,
            actor,
            "status.due_rule",
            "1",
            targetId: null,
            outcome: "accepted",
            reason: input.Reason.Trim(),
            correlationId: sameDayCorrelationId);
        InsertValidatedRow(transaction, commandId, next);
        InsertActionTarget(
            transaction,
            commandId,
            nameof(StatusDefinitionRevision),
            next.EntityId,
            revisionId);
        // ToDictionary throws on duplicate revision IDs. The indexer below throws if an affected
        // gage is not among the current revisions, and in either case nothing is committed.
        var gageRows = ReadCurrentRows<GageRevision>(transaction)
            .ToDictionary(g => g.RevisionId);
        foreach (var affected in review.Before.Gages)
        {
            // Each affected gage gets a state entry on its own effective date from the review,
            // tied to this rule revision.
            AppendCalibrationGageState(
                transaction,
                commandId,
                gageRows[affected.GageRevisionId],
                revisionId,
                affected.EffectiveOn,
                "Due-list rule changed: " + input.Reason.Trim());
        }
        CommitDomainCommand(transaction);
        return next;
    }

    /// <summary>Import a register snapshot as one batch.</summary>
    /// <remarks>
    /// Identical source content already imported is recorded as a no-op.
    /// Saved-name changes and issued certificates are rejected.
    /// </remarks>
    public ImportResult Import(
        RegisterSnapshot snapshot,
        ImportDescriptor descriptor,
        ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(descriptor);
        ValidateActor(actor);
        ValidateImportDescriptor(descriptor);
        // Saved-name changes are rejected before any transaction opens.
        if (snapshot.SavedTermChanges.Count != 0)
        {
            throw new InvalidStoreCommandException(
                "Saved-name changes must use Edit or Merge, or verified whole-database recovery.");
        }

        if (snapshot.IssuedCertificates.Count != 0 ||
            snapshot.CertificateDispositions.Count != 0)
        {
            throw new InvalidStoreCommandException(
                "Issued certificates must use the issuance workflow or verified whole-database recovery, not a register import.");
        }

        // The rows are materialized once, so validation and insertion work on the same sequence.
        var rows = RegisterModel.EnumerateRows(snapshot).ToArray();
        ValidateSnapshot(rows);
        using var transaction = connection.BeginTransaction();
        var existingBatchId = FindExistingBatch(descriptor, transaction);
        DemandRecordAccess(transaction, actor, recoveryMode: true);
        // A repeated import is still audited, as a no_op that points at the earlier batch. It
        // reports zero inserted rows.
        if (existingBatchId is not null)
        {
            var noOpCommandId = StoreSchema.InsertAction(
                connection,
                transaction,
                actor,
                "register.import",
                "1",
                targetId: existingBatchId,
                outcome: "no_op",
                reason: "Identical source content was already imported.",
                correlationId: descriptor.CorrelationId);
            InsertActionTarget(
                transaction,
                noOpCommandId,
                "import_batch",
                existingBatchId,
                null);
            CommitDomainCommand(transaction);
            return new ImportResult(existingBatchId, true, 0, noOpCommandId);
        }

        // A new batch gets a random ID, so only the descriptor lookup above can detect repeats.
        var batchId = Guid.NewGuid().ToString("D");
        InsertImportBatch(transaction, batchId, descriptor);
        var commandId = StoreSchema.InsertAction(
            connection,
            transaction,
            actor,
            "register.import",
            "1",
            targetId: batchId,
            outcome: "accepted",
            reason: null,
            correlationId: descriptor.CorrelationId);
        // Gage identities are settled once per entity and UUID pair before any row is inserted.
        foreach (var gage in rows
            .Select(item => item.Item2)
            .OfType<GageRevision>()
            .DistinctBy(gage => (gage.EntityId, gage.GageUuid)))
        {
            EnsureGageIdentity(transaction, commandId, gage);
        }

        var insertedCount = 0;
        // Only the first revision of each type and entity pair becomes an audit target, so one
        // entity appearing many times gives one target.
        var targets = new HashSet<(string, string)>();
        foreach (var (type, row) in rows)
        {
            EnsureExternalIdentity(
                transaction,
                descriptor.SourceSystem,
                batchId,
                type,
                row);
            // InsertRow returns how many rows it added, so the total counts only rows that were
            // actually written.
            insertedCount += InsertRow(
                transaction,
                commandId,
                type,
                row,
                validateReferences: true);
            if (targets.Add((type.Name, row.EntityId)))
            {
                InsertActionTarget(
                    transaction,
                    commandId,
                    type.Name,
                    row.EntityId,
                    row.RevisionId);
            }
        }

        // Attribute pairs are checked only after every row of the batch is in place.
        DemandImportedAttributePairs(transaction, commandId);
        // Saved names are rechecked across the store only when the snapshot touched people,
        // organizations or places.
        if (snapshot.People.Count != 0 ||
            snapshot.Organizations.Count != 0 ||
            snapshot.Places.Count != 0)
        {
            StoreReader.ValidateSavedNames(connection);
        }

        InsertActionTarget(
            transaction,
            commandId,
            "import_batch",
            batchId,
            null);
        CommitDomainCommand(transaction);
        return new ImportResult(batchId, false, insertedCount, commandId);
    }

    /// <summary>
    /// Writers are only built by Create and Open, after the file has been validated or created.
    /// </summary>
    private StoreWriter(string fullPath, SqliteConnection connection)
    {
        Path = fullPath;
        this.connection = connection;
    }
}
