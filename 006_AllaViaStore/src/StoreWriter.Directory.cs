/*
 * Creates a new shop database and records revisions of shop settings, certificate and gage
 * numbering sequences, and shop templates. A new database is built and fully checked in a uniquely
 * named staging folder beside the target, then moved into place. Each save runs in one immediate
 * transaction: it checks record access, reads the stored revisions and compares them with the
 * revision the caller opened. It then either returns the stored result of an earlier call with the
 * same RequestId, or inserts new rows tied to one action log entry and its targets, and commits.
 * Revision ids are built from the RequestId, which is how a repeated request finds its own earlier
 * rows.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter
{
    /// <summary>
    /// Returns the normalized target path once the new file is in place. If any step throws, the
    /// file never appears at the target, and the staging folder and its files are removed in the
    /// finally block either way.
    /// </summary>
    internal static string CreateShop(
        string targetPath,
        string displayName,
        string timeZoneId,
        ActorSnapshot actor,
        Action? beforePublish)
    {
        ValidateActor(actor);
        // The name is trimmed before the length check and trimmed again when stored, so "  Acme  "
        // is accepted and saved as "Acme", while an all-whitespace name is rejected.
        if (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 200)
            throw new InvalidStoreCommandException("Enter a shop/database name of 1–200 characters.");
        // The id is only checked here and stored unchanged. A null id raises
        // ArgumentNullException, a subclass of ArgumentException, so it gets the same user message
        // as an unknown zone.
        try { TimeZoneInfo.FindSystemTimeZoneById(timeZoneId); }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        { throw new InvalidStoreCommandException("Choose a recognized shop time zone.", exception); }
        // Relative paths are rejected before normalization, and the extension test ignores case,
        // so "D:\Shops\main.GKDB" passes.
        if (!System.IO.Path.IsPathFullyQualified(targetPath) || !string.Equals(System.IO.Path.GetExtension(targetPath), ".gkdb", StringComparison.OrdinalIgnoreCase))
            throw new InvalidStoreCommandException("Choose a full local filename ending in .gkdb.");
        var normalized = StorePathGuard.DemandLocal(targetPath);
        // The target is checked here and again just before the move, because building, validating
        // and the beforePublish callback all run in between.
        DemandNewRecoveryTarget(normalized);
        var parent = System.IO.Path.GetDirectoryName(normalized)!;
        Directory.CreateDirectory(parent);
        // The working folder sits in the same parent as the target, so the final move stays within
        // one directory tree. The GUID keeps concurrent creations from sharing a staging file.
        var working = System.IO.Path.Combine(parent, ".allavia-new-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(working);
        var staging = System.IO.Path.Combine(working, "new-shop.gkdb");
        try
        {
            // The using block ends before validation, so the writer and its connection are
            // disposed before the file is checked and moved.
            using (var writer = Create(staging, actor))
            {
                using var transaction = writer.connection.BeginTransaction();
                // The first shop revision gets fresh ids, the fixed external key "local-shop", a
                // 30-day due-list horizon and past-due items included.
                var snapshot = new ShopRevision
                {
                    RevisionId = Guid.NewGuid().ToString("D"), EntityId = Guid.NewGuid().ToString("D"), ExternalKey = "local-shop",
                    DisplayName = displayName.Trim(), TimeZoneId = timeZoneId, DueListHorizonDays = 30, IncludePastDue = true
                };
                ValidateSnapshot([(typeof(ShopRevision), snapshot)]);
                // The action row is written first because its command id tags both the shop row
                // and its action target.
                var commandId = StoreSchema.InsertAction(writer.connection, transaction, actor, "shop.create", "1",
                    null, "accepted", null, null, null);
                writer.InsertRow(transaction, commandId, typeof(ShopRevision), snapshot, false);
                writer.InsertActionTarget(transaction, commandId, "ShopRevision", snapshot.EntityId, snapshot.RevisionId);
                CommitDomainCommand(transaction);
            }
            StoreFileValidation.ValidateFull(staging);
            // The callback runs after the staging file passed validation and before the target is
            // rechecked. If it throws, the new file is discarded by the cleanup.
            beforePublish?.Invoke();
            DemandNewRecoveryTarget(normalized);
            // File.Move without the overwrite flag throws if a file appeared at the target in the
            // meantime, so an existing database is never replaced.
            File.Move(staging, normalized);
            return normalized;
        }
        finally
        {
            // The -wal and -shm names are SQLite's write-ahead sidecar files. Delete and
            // folder-removal errors are swallowed, so cleanup cannot hide the method's own result
            // or exception. After a successful move the staging file no longer exists, and
            // deleting it does nothing.
            foreach (var path in new[] { staging, staging + "-wal", staging + "-shm" })
                try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { Directory.Delete(working); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Saves a new shop revision, and optionally new certificate and gage sequences and retirements
    /// of listed certificate sequences, all under one action. A repeat of the same RequestId
    /// returns the first result only if every stored fact matches this input.
    /// </summary>
    public ShopRevision SaveShopSettings(ShopSettingsInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // RequestId becomes the new revision id, and ExpectedRevisionId drives the check that
        // nobody saved in between. Both are required.
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.ExpectedRevisionId))
            throw new InvalidStoreCommandException("Reopen company/report settings before saving.");
        // A null unit keeps the stored one. Any other value must be exactly "C" or "F".
        if (input.TemperatureUnit is not null and not ("C" or "F"))
            throw new InvalidStoreCommandException("Choose Celsius or Fahrenheit for the shop temperature unit.");
        // The returned symbol is not used. The call stands here as the check on the currency code.
        if (input.CurrencyCode is not null) ShopCurrency.Symbol(input.CurrencyCode);
        // OptionalText can return null. The shop name alone must be present, while the other text
        // fields may be cleared to null.
        var name = OptionalText(input.DisplayName, 200, "Shop name")
            ?? throw new InvalidStoreCommandException("Enter a shop name.");
        var legal = OptionalText(input.LegalName, 200, "Legal name");
        var certificateStatement = OptionalText(input.CertificateStatement, 5000, "Calibration report wording", multiline: true);
        var failureStatement = OptionalText(input.FailureStatement, 5000, "Failed-result wording", multiline: true);
        if (input.LogoPng is not null && input.RemoveLogo)
            throw new InvalidStoreCommandException("Replace or remove the logo, not both.");
        if (input.LogoPng is not null)
            CompanyLogos.ValidatePng(input.LogoPng);
        // The logo hash is uppercase hex SHA-256. It is both the shop's logo reference and part of
        // the attachment id, so saving the same image twice points to one content row.
        var logoHash = input.LogoPng is null ? null : Convert.ToHexString(SHA256.HashData(input.LogoPng));
        // Each numbering check returns the starting value to store. A null input leaves that
        // sequence untouched.
        long? startingCertificate = input.CertificateNumbering is null ? null : StoreReader.ValidateCertificateNumbering(input.CertificateNumbering);
        long? startingGage = input.GageNumbering is null ? null : StoreReader.ValidateNumbering(input.GageNumbering, "Gage");
        var sequenceResolution = input.CertificateResolution;
        // The summary becomes part of the action reason. A retry rebuilds the reason the same way
        // and compares it with the stored text, so this wording must stay deterministic.
        var resolutionSummary = sequenceResolution is null ? string.Empty
            : " Certificate numbering reconciled: " + StoreReader.ValidateSequenceResolution(sequenceResolution, input.CertificateNumbering);
        var reason = "Saved company/report settings. Calibration facts, existing certificates, license ownership and scheduling are unchanged." + resolutionSummary;
        // Passing deferred false begins an immediate SQLite transaction, taking the write lock
        // before any reads, so the checks below cannot be overtaken by another writer.
        using var transaction = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(transaction, actor, true);
        var rows = ReadRows<ShopRevision>(transaction);
        // Exactly one current shop row must exist; Single throws otherwise.
        var current = ReadCurrentRows<ShopRevision>(transaction).Single();
        // The opened revision must belong to the current shop entity, not just exist.
        var expected = rows.SingleOrDefault(row => row.RevisionId == input.ExpectedRevisionId && row.EntityId == current.EntityId)
            ?? throw new InvalidStoreCommandException("These shop settings no longer match the database. Reload and review your changes.");
        // The same RequestId always yields the same revision id, so a retried Save finds the row
        // its first attempt committed.
        var id = "shop-settings:" + input.RequestId.ToString("D");
        // Copying from the opened revision carries over fields this form does not edit, such as
        // the time zone and due-list horizon.
        var snapshot = expected with
        {
            RevisionId = id, SupersedesRevisionId = expected.RevisionId,
            DisplayName = name, LegalName = legal, CertificateStatement = certificateStatement, FailureStatement = failureStatement,
            CurrencyCode = input.CurrencyCode ?? expected.CurrencyCode, TemperatureUnit = input.TemperatureUnit ?? expected.TemperatureUnit,
            ContactName = OptionalText(input.ContactName, 200, "Contact name"), AddressLine1 = OptionalText(input.AddressLine1, 240, "Address line 1"),
            AddressLine2 = OptionalText(input.AddressLine2, 240, "Address line 2"), City = OptionalText(input.City, 120, "City"),
            Region = OptionalText(input.Region, 120, "State / region"), PostalCode = OptionalText(input.PostalCode, 40, "ZIP / postal code"),
            Phone = OptionalText(input.Phone, 80, "Phone"), Fax = OptionalText(input.Fax, 80, "Fax"), LogoContentSha256 = input.RemoveLogo ? null : logoHash ?? expected.LogoContentSha256
        };
        var sequences = ReadRows<NumberSequenceRevision>(transaction);
        // The numbering and retirement revision ids are derived from the save id, so a retry can
        // locate exactly the rows its first attempt wrote.
        var sequenceRevisionId = id + ":numbering";
        var existingSequence = sequences.SingleOrDefault(row => row.RevisionId == sequenceRevisionId);
        var gageRevisionId = id + ":gage-numbering";
        var existingGageSequence = sequences.SingleOrDefault(row => row.RevisionId == gageRevisionId);
        var retiredPrefix = id + ":retire:";
        var existingRetirements = sequences.Where(row => row.RevisionId.StartsWith(retiredPrefix, StringComparison.Ordinal)).ToArray();
        var existingSave = rows.SingleOrDefault(row => row.RevisionId == id);
        if (existingSave is not null)
        {
            // Lost-response retry: require the transaction-backed action facts and every committed domain revision to agree, then do not validate the stale
            // expected revision or newly reserve numbers. Prevent the first winner itself from being retired by an external edit.
            using var verify = connection.CreateCommand();
            verify.Transaction = transaction;
            verify.CommandText = """
                SELECT a.actor_windows_sid, a.actor_account_revision_id, a.reason
                FROM shop_revision s JOIN action_log a ON a.command_id=s.command_id WHERE s.revision_id=$id
                """;
            verify.Parameters.AddWithValue("$id", id);
            using var verified = verify.ExecuteReader();
            // Record equality compares the stored row with the one this input would build. The
            // first save must still be current, and its logged actor and reason must match this
            // caller.
            if (existingSave != snapshot || current.RevisionId != id || !verified.Read()
                || verified.GetString(0) != actor.WindowsSid || (verified.IsDBNull(1) ? null : verified.GetString(1)) != actor.AccountRevisionId || verified.GetString(2) != reason)
                throw new InvalidStoreCommandException("This Save was already used or newer shop settings exist. Reload and review before saving again.");
            // With no certificate numbering in the input, no numbering row may exist for this
            // Save. Otherwise every field must match, with an empty pattern compared as null just
            // as it is stored.
            var certificateRetry = input.CertificateNumbering is null
                ? existingSequence is null
                : existingSequence is not null
                    && existingSequence.SupersedesRevisionId == input.CertificateNumbering.ExpectedRevisionId
                    && existingSequence.Prefix == input.CertificateNumbering.Prefix
                    && existingSequence.PadWidth == input.CertificateNumbering.PadWidth
                    && existingSequence.NextValue == startingCertificate
                    && existingSequence.Pattern == (string.IsNullOrEmpty(input.CertificateNumbering.Pattern) ? null : input.CertificateNumbering.Pattern);
            if (!certificateRetry)
                throw new InvalidStoreCommandException("This Save was already used with different certificate numbering. Reload and review before saving again.");
            var gageRetry = input.GageNumbering is null
                ? existingGageSequence is null
                : existingGageSequence is not null
                    && existingGageSequence.SupersedesRevisionId == input.GageNumbering.ExpectedRevisionId
                    && existingGageSequence.Prefix == input.GageNumbering.Prefix
                    && existingGageSequence.PadWidth == input.GageNumbering.PadWidth
                    && existingGageSequence.NextValue == startingGage
                    && existingGageSequence.Pattern == (string.IsNullOrEmpty(input.GageNumbering.Pattern) ? null : input.GageNumbering.Pattern);
            if (!gageRetry)
                throw new InvalidStoreCommandException("This Save was already used with different gage numbering. Reload and review before saving again.");
            // The retired set must equal the listed revisions minus the sequence being continued,
            // and every retired row must be a retired certificate sequence.
            var retirementRetry = input.CertificateResolution is null
                ? existingRetirements.Length == 0
                : existingRetirements.All(row => row.IsRetired == true && row.Purpose == "certificate")
                    && existingRetirements.Select(row => row.SupersedesRevisionId).ToHashSet(StringComparer.Ordinal)
                        .SetEquals(input.CertificateResolution.ExpectedRevisionIds.Where(revision => revision != input.CertificateNumbering!.ExpectedRevisionId));
            if (!retirementRetry)
                throw new InvalidStoreCommandException("This Save was already used with a different numbering reconciliation. Reload and review before saving again.");
            // A matching retry writes nothing and returns the stored revision.
            return existingSave;
        }
        // The stale check comes after the retry check because a completed first attempt has
        // already made its own revision current.
        if (current.RevisionId != expected.RevisionId)
            throw new InvalidStoreCommandException("Company/report settings changed after you opened them. Your draft is kept; reload and review before saving.");
        NumberSequenceRevision? currentCertificate = null;
        if (input.CertificateNumbering is not null)
        {
            // The reviewed sequence is the one the new certificate revision will supersede. The
            // availability lookup's result is discarded; it stands here as a check on the starting
            // number.
            currentCertificate = StoreReader.ReviewedCertificateSequence(ReadCurrentRows<NumberSequenceRevision>(transaction), input.CertificateNumbering, input.CertificateResolution);
            StoreReader.FindAvailableCertificateNumber(connection, transaction, input.CertificateNumbering.Prefix, input.CertificateNumbering.PadWidth, startingCertificate!.Value, input.CertificateNumbering.Pattern);
        }
        NumberSequenceRevision? currentGage = null;
        if (input.GageNumbering is not null)
        {
            currentGage = StoreReader.NumberingSequence(ReadCurrentRows<NumberSequenceRevision>(transaction), "gage");
            // If no gage sequence exists yet, the expected id must also be null for this
            // comparison to pass.
            if (currentGage?.RevisionId != input.GageNumbering.ExpectedRevisionId)
                throw new InvalidStoreCommandException("Gage numbering changed after you opened Settings. Your draft is kept; reload and review before saving.");
            StoreReader.FindAvailableGageNumber(connection, transaction, input.GageNumbering.Prefix, input.GageNumbering.PadWidth, startingGage!.Value, input.GageNumbering.Pattern);
        }
        // When no numbering is submitted and only the ids would differ, nothing is written and the
        // opened revision is returned. For example, uploading a logo with the same hash counts as
        // no change.
        if (input.CertificateNumbering is null && input.GageNumbering is null && snapshot with { RevisionId = expected.RevisionId, SupersedesRevisionId = expected.SupersedesRevisionId } == expected)
            return expected;
        var commandId = StoreSchema.InsertAction(connection, transaction, actor, "shop.settings", "1", null, "accepted", reason, input.RequestId.ToString("D"), null);
        if (input.LogoPng is not null)
        {
            var contentId = "company-logo:" + logoHash!;
            // The content id depends only on the hash, so replacing the row with identical bytes
            // leaves the same content in place.
            InsertRow(transaction, commandId, typeof(AttachmentContent), new AttachmentContent
            {
                RevisionId = contentId, EntityId = contentId, ExternalKey = contentId, ContentSha256 = logoHash!,
                Bytes = input.LogoPng, ByteLength = input.LogoPng.Length
            }, true);
        }
        InsertValidatedRow(transaction, commandId, snapshot);
        if (input.CertificateResolution is not null)
        {
            // Every listed sequence except the one being continued gets a retirement revision
            // linked to this Save.
            foreach (var row in sequences.Where(row => input.CertificateResolution.ExpectedRevisionIds.Contains(row.RevisionId) && row.RevisionId != currentCertificate!.RevisionId))
            {
                // Retiring a reserved numbering island needs a new immutable revision explicitly tied to this Save; its prior reservation remains intact.
                var retirement = row with
                {
                    RevisionId = retiredPrefix + row.RevisionId, SupersedesRevisionId = row.RevisionId,
                    ShopRevisionId = id, IsRetired = true
                };
                InsertValidatedRow(transaction, commandId, retirement);
                InsertActionTarget(transaction, commandId, nameof(NumberSequenceRevision), retirement.EntityId, retirement.RevisionId);
            }
        }
        if (input.CertificateNumbering is not null)
        {
            // The new sequence continues the current sequence's entity, or starts one whose entity
            // and external key equal its revision id. GapsAllowed is inherited and defaults to
            // true.
            var sequence = new NumberSequenceRevision
            {
                RevisionId = sequenceRevisionId, EntityId = currentCertificate?.EntityId ?? sequenceRevisionId,
                ExternalKey = currentCertificate?.ExternalKey ?? sequenceRevisionId, SupersedesRevisionId = currentCertificate?.RevisionId,
                ShopRevisionId = id, Purpose = "certificate",
                Pattern = string.IsNullOrEmpty(input.CertificateNumbering.Pattern) ? null : input.CertificateNumbering.Pattern,
                Prefix = input.CertificateNumbering.Prefix, PadWidth = input.CertificateNumbering.PadWidth, NextValue = startingCertificate!.Value,
                GapsAllowed = currentCertificate?.GapsAllowed ?? true
            };
            InsertValidatedRow(transaction, commandId, sequence);
            InsertActionTarget(transaction, commandId, nameof(NumberSequenceRevision), sequence.EntityId, sequence.RevisionId);
        }
        InsertActionTarget(transaction, commandId, nameof(ShopRevision), snapshot.EntityId, snapshot.RevisionId);
        if (input.GageNumbering is not null)
        {
            // Built like the certificate sequence but with purpose "gage". It supersedes the
            // sequence checked against the opened gage revision.
            var sequence = new NumberSequenceRevision
            {
                RevisionId = gageRevisionId, EntityId = currentGage?.EntityId ?? gageRevisionId,
                ExternalKey = currentGage?.ExternalKey ?? gageRevisionId, SupersedesRevisionId = currentGage?.RevisionId,
                ShopRevisionId = id, Purpose = "gage",
                Pattern = string.IsNullOrEmpty(input.GageNumbering.Pattern) ? null : input.GageNumbering.Pattern,
                Prefix = input.GageNumbering.Prefix, PadWidth = input.GageNumbering.PadWidth, NextValue = startingGage!.Value,
                GapsAllowed = currentGage?.GapsAllowed ?? true
            };
            InsertValidatedRow(transaction, commandId, sequence);
            InsertActionTarget(transaction, commandId, nameof(NumberSequenceRevision), sequence.EntityId, sequence.RevisionId);
        }
        CommitDomainCommand(transaction);
        return snapshot;
    }

    /// <summary>
    /// Creates, revises or retires a template pinned to one saved gage revision. The revision id
    /// comes from RequestId, so a repeated request returns the stored row when its details match.
    /// </summary>
    public ShopTemplateRevision SaveShopTemplate(ShopTemplateInput input, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.Name) || input.Name.Length > 160
            || input.Name.Any(char.IsControl)
            || input.Description?.Length > 4000 || string.IsNullOrWhiteSpace(input.SourceGageRevisionId))
            throw new InvalidStoreCommandException("Enter a template name (up to 160 characters), optional description (4,000) and a saved source gage.");
        using var transaction = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(transaction, actor, input.IsRetired);
        var templates = ReadRows<ShopTemplateRevision>(transaction);
        // A null ExpectedRevisionId means a new template. A non-null id must name an existing
        // revision.
        var previous = input.ExpectedRevisionId is null ? null
            : templates.SingleOrDefault(template => template.RevisionId == input.ExpectedRevisionId)
              ?? throw new InvalidStoreCommandException("The template version is missing. Reload before saving.");
        var revisionId = "shop-template:" + input.RequestId.ToString("D");
        var snapshot = new ShopTemplateRevision
        {
            RevisionId = revisionId, EntityId = previous?.EntityId ?? revisionId, ExternalKey = previous?.ExternalKey ?? revisionId,
            SupersedesRevisionId = previous?.RevisionId, Name = input.Name.Trim(), Description = string.IsNullOrWhiteSpace(input.Description) ? null : input.Description.Trim(),
            SourceGageRevisionId = input.SourceGageRevisionId, IsRetired = input.IsRetired
        };
        // The retry check precedes the conflict check because after the first attempt the previous
        // revision already has a successor.
        if (templates.SingleOrDefault(template => template.RevisionId == revisionId) is { } existing)
        {
            if (existing != snapshot) throw new InvalidStoreCommandException("This request already saved different template details. Reload before trying again.");
            return existing;
        }
        // Any revision already superseding the opened one means someone else saved first.
        if (previous is not null && templates.Any(template => template.SupersedesRevisionId == previous.RevisionId))
            throw new InvalidStoreCommandException("This template changed while you were editing. Keep your draft and reload before saving.");
        // Retirement is final. A retired revision cannot be revised again, including back to
        // active.
        if (previous?.IsRetired == true) throw new InvalidStoreCommandException("This template is retired. It cannot be changed or reactivated; save a new template instead.");
        // Retiring must copy the setup exactly. For example, retiring while also renaming "Mic
        // 0-1" to "Mic 0-2" is rejected.
        if (input.IsRetired && (previous is null || snapshot.Name != previous.Name || snapshot.Description != previous.Description
            || snapshot.SourceGageRevisionId != previous.SourceGageRevisionId))
            throw new InvalidStoreCommandException("Retire the current saved template without changing its setup or name.");
        var gages = ReadRows<GageRevision>(transaction);
        var source = gages.SingleOrDefault(gage => gage.RevisionId == input.SourceGageRevisionId)
            ?? throw new InvalidStoreCommandException("The saved source gage is missing.");
        // A newly chosen source must be the latest revision of its gage. A source already pinned
        // by the previous template may stay pinned even after the gage gained newer revisions.
        if (previous?.SourceGageRevisionId != source.RevisionId && gages.Any(gage => gage.SupersedesRevisionId == source.RevisionId))
            throw new InvalidStoreCommandException("The source gage changed. Reload its saved setup before creating or updating the template.");
        // The action name records whether this was a retirement, a first version or a revision.
        var commandId = StoreSchema.InsertAction(
            connection, transaction, actor, input.IsRetired ? "shop.template.retire" : previous is null ? "shop.template.create" : "shop.template.revise", "1", null, "accepted",
            $"Template: {snapshot.Name}. Pinned saved setup; gages and calibration history are unchanged.", input.RequestId.ToString("D"), null);
        InsertValidatedRow(transaction, commandId, snapshot);
        InsertActionTarget(transaction, commandId, nameof(ShopTemplateRevision), snapshot.EntityId, snapshot.RevisionId);
        // The source gage is logged as a target too, so the action records which setup the
        // template pins.
        InsertActionTarget(transaction, commandId, nameof(GageRevision), source.EntityId, source.RevisionId);
        CommitDomainCommand(transaction);
        return snapshot;
    }
}
