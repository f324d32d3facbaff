/*
 * The request routers for spreadsheet import and company/report settings, which Program
 * dispatches to: each action goes to the AppService handler or Store call that does its work.
 * Access and licence checks ran before, in AuthorizeRequest and AuthorizeLicense.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Importing;
using AllaVia.Store;

namespace AllaVia.Sidecar;

/// <summary>
/// A prepared report kept in memory; Scope is the hash the client sends back as expectedScope.
/// </summary>
internal sealed record PreparedCalibrationReport(string Token, string Filename, string? Scope = null);

internal sealed partial class AppService
{
    /// <summary>
    /// Spreadsheet import: choose (a checked local path), read (the sheets), loadProfile,
    /// saveProfile, suggest (local AI column suggestions), review (the normalized preview, kept
    /// for commit) and commit.
    /// </summary>
    internal object SpreadsheetAction(JsonElement parameters)
    {
        // The action string picks exactly one branch; an action that matches none of them reaches
        // the InvalidRequest at the end of the method.
        var action = RequiredString(parameters, "action");
        if (action == "choose")
        {
            var selected = SpreadsheetFileSelection.FromNativePicker(NativeFileDialogs.ChooseSpreadsheet());
            // A path comes back only when the picker reports no error, and the resolved path is
            // preferred over the path as picked; on error the path is null and the error is passed
            // through.
            return new { path = selected.Error is null ? selected.ResolvedPath ?? selected.Path : null, error = selected.Error };
        }
        if (action == "read")
        {
            var path = RequiredString(parameters, "path");
            // Both read and review run this check on the path before SpreadsheetReader opens the
            // file.
            DemandBuiltInTrainingSpreadsheet(path);
            return SpreadsheetReader.Read(path);
        }
        if (action == "loadProfile")
            return ReadSpreadsheetProfile(RequiredString(parameters, "path"));
        if (action == "saveProfile")
        {
            // GetProperty throws when "profile" is absent; a JSON null profile instead gets the
            // user-facing guidance below.
            var profile = JsonSerializer.Deserialize<SpreadsheetProfile>(parameters.GetProperty("profile"), Protocol.JsonOptions)
                ?? throw new ImportValidationException("Supply the mapping to save.");
            // Only the first 80 characters are kept, and any character other than an ASCII letter,
            // digit, '-', '_' or space becomes '_', then the result is trimmed: "Shop/Main v2"
            // gives "Shop_Main v2" and "  " gives "". Because '/', '\' and '.' are all replaced,
            // the file name is made of those characters alone.
            var name = new string(RequiredString(parameters, "name").Take(80)
                .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or ' ' ? c : '_').ToArray()).Trim();
            if (name.Length == 0) throw new ImportValidationException("Enter a name for the mapping.");
            Directory.CreateDirectory(SpreadsheetProfilesPath);
            var target = Path.Combine(SpreadsheetProfilesPath, name + ".json");
            // WriteAllBytes replaces a saved mapping of the same name.
            File.WriteAllBytes(target, JsonSerializer.SerializeToUtf8Bytes(profile, Protocol.JsonOptions));
            return new { path = target };
        }
        if (action == "suggest") return StartSpreadsheetAi(parameters);
        if (action == "review")
        {
            // The open store is demanded before the spreadsheet is read, so review fails early
            // when no store is open.
            var store = RequireOpenStorePath();
            var path = RequiredString(parameters, "path");
            DemandBuiltInTrainingSpreadsheet(path);
            var source = SpreadsheetReader.Read(path);
            var profile = JsonSerializer.Deserialize<SpreadsheetProfile>(parameters.GetProperty("profile"), Protocol.JsonOptions)
                ?? throw new ImportValidationException("Choose the column mappings first.");
            // "choices" is optional: absent or JSON null both give an empty array.
            var choices = parameters.TryGetProperty("choices", out var chosen)
                ? JsonSerializer.Deserialize<SpreadsheetRowChoice[]>(chosen, Protocol.JsonOptions) ?? [] : [];
            var shop = ReadOpenShop();
            // The register's gage IDs as of the requested date are handed to the normalizer
            // together with the profile and choices.
            var existing = StoreReader.ReadGageRegister(store, ResolveAsOf(parameters, shop)).Rows.Select(r => r.HumanGageId).ToArray();
            // Today's local date feeds the row normalization, while UtcNow becomes the preview's
            // Timestamp.
            var preview = SpreadsheetNormalizer.Preview(source, profile, choices, existing,
                DateOnly.FromDateTime(DateTime.Today), DateTimeOffset.UtcNow);
            // Certificates the user approved for a row are read now and hashed, so commit can
            // check they did not change.
            var files = new List<SpreadsheetFile>();
            // Only rows that carry at least one approved certificate path are visited.
            foreach (var choice in choices.Where(c => c.ApprovedCertificatePaths is { Count: > 0 }))
                foreach (var link in choice.ApprovedCertificatePaths!)
                {
                    // Each link is resolved against the spreadsheet's own path.
                    var local = LocalCertificate(source.Path, link);
                    var bytes = File.ReadAllBytes(local);
                    // The MIME type comes from the extension alone, compared in lower case; any
                    // other extension throws and ends the whole review before a review is stored.
                    var mime = Path.GetExtension(local).ToLowerInvariant() switch
                    {
                        ".pdf" => "application/pdf", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg",
                        _ => throw new ImportValidationException("Certificates must be PDF, PNG or JPEG files.")
                    };
                    // Each file gets a new Guid, and the SHA-256 hex of the bytes read here is
                    // kept beside them.
                    files.Add(new SpreadsheetFile(choice.Row, local, Convert.ToHexString(SHA256.HashData(bytes)),
                        new RecordFileInput(Guid.NewGuid(), Path.GetFileName(local), mime, bytes)));
                }
            // Assigning the field replaces any earlier review; the review records the store path
            // and databaseGeneration along with the preview and files.
            spreadsheetReview = new SpreadsheetReview(Guid.NewGuid().ToString("N"), store, databaseGeneration, source.Path, preview, files);
            return new { id = spreadsheetReview.Id, preview, ready = preview.Ready };
        }
        if (action == "commit") return CommitSpreadsheet(parameters);
        throw new SidecarRequestException("InvalidRequest", "Choose a spreadsheet import action.");
    }

    /// <summary>
    /// Company/report settings: the reads (read, previewNumbering, readCalendars,
    /// offerGageNumber, previewGageNumbering, resolveGageNumber, previewStatusRule,
    /// readStatusRule), logo (a chosen image prepared as the stored PNG) and the saves (company,
    /// numbering, calendar, statusRule).
    /// </summary>
    internal object ShopSettingsAction(JsonElement parameters)
    {
        // The open store is demanded before the action is read, so even an unknown action fails on
        // this first when no store is open.
        var path = RequireOpenStorePath();
        var action = RequiredString(parameters, "action");
        switch (action)
        {
            case "read": return StoreReader.ReadShopSettings(path);
            case "previewNumbering":
                return StoreReader.PreviewCertificateNumbering(path, Input<CertificateNumberingInput>(parameters));
            case "readCalendars": return StoreReader.ReadShopCalendars(path);
            case "offerGageNumber": return new { offer = StoreReader.OfferGageNumber(path) };
            case "previewGageNumbering":
                return StoreReader.PreviewGageNumbering(path, Input<CertificateNumberingInput>(parameters));
            case "resolveGageNumber":
            {
                // This lookup opens a StoreWriter under the current actor; the using disposes it
                // when the block ends.
                using var reader = StoreWriter.Open(path, Program.CurrentActor());
                return new { result = reader.ResolveGageNumberClaim(RequiredGuid(parameters, "requestId"), Recorder()) };
            }
            case "previewStatusRule": return StoreReader.PreviewStatusRule(path, Input<StatusRuleInput>(parameters));
            case "readStatusRule": return StoreReader.ReadStatusRule(path, RequiredString(parameters, "revisionId"));
            case "logo":
            {
                byte[] bytes;
                // Text that is not valid base64 surfaces as Logo.Invalid rather than a generic
                // request error.
                try { bytes = Convert.FromBase64String(RequiredString(parameters, "bytes")); }
                catch (FormatException) { throw new SidecarRequestException("Logo.Invalid", "The logo file is not readable."); }
                // The router is synchronous, so the logo preparation is awaited by blocking;
                // GetResult rethrows the original exception rather than an AggregateException.
                return new { logoPng = Convert.ToBase64String(PrepareCompanyLogoAsync(bytes).GetAwaiter().GetResult()) };
            }
            case "company" or "numbering":
            {
                // Every save runs RequirePhoneClosed before its input is deserialized or the
                // writer is opened.
                RequirePhoneClosed();
                var input = Input<ShopSettingsInput>(parameters);
                // For an unlicensed sample shop the identity check runs before any writer is
                // opened.
                if (UnlicensedSampleShop()) DemandSampleIdentityUnchanged(path, input);
                using var writer = StoreWriter.Open(path, Program.CurrentActor());
                return writer.SaveShopSettings(input, Recorder());
            }
            case "calendar":
            {
                RequirePhoneClosed();
                using var writer = StoreWriter.Open(path, Program.CurrentActor());
                return writer.SaveShopCalendar(Input<ShopCalendarInput>(parameters), Recorder());
            }
            case "statusRule":
            {
                RequirePhoneClosed();
                using var writer = StoreWriter.Open(path, Program.CurrentActor());
                // Besides the rule input, this save needs the reviewHash string from the request.
                return writer.SaveStatusRule(Input<StatusRuleInput>(parameters), RequiredString(parameters, "reviewHash"), Recorder());
            }
        }
        throw new SidecarRequestException("InvalidRequest", "Choose a company/report settings action.");
    }

    /// <summary>
    /// GetProperty throws when "input" is missing; a JSON null input is turned into InvalidRequest.
    /// </summary>
    private static T Input<T>(JsonElement parameters) =>
        JsonSerializer.Deserialize<T>(parameters.GetProperty("input"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "Supply the settings input.");

    /// <summary>
    /// The identity comparison form of a settings text, as the Store saves it.
    /// </summary>
    private static string? ack(string? value) => StoreWriter.TrimOrNull(value);

    /// <summary>
    /// A required JSON number; an absent, non-number or non-finite value fails with InvalidRequest
    /// naming the field.
    /// </summary>
    private static double RequiredDouble(JsonElement parameters, string name)
    {
        // Parameters that are not an object, a missing field, a string such as "5", or a number
        // that does not give a finite double all fail the same way; {"x":5} returns 5.0.
        if (parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
            throw new SidecarRequestException("InvalidRequest", "'" + name + "' is required.");
        return number;
    }
}
