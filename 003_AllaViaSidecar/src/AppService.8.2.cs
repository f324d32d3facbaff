using System.Globalization;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Windows.System;
using Windows.Storage;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    private sealed partial record CachedCalibrationReport;

    private sealed class ExactDecimalConverter : System.Text.Json.Serialization.JsonConverter<decimal>
    {
        public override decimal Read(
            ref System.Text.Json.Utf8JsonReader reader,
            Type type,
            System.Text.Json.JsonSerializerOptions options)
        {
            // Reads the token as raw text, so the exact digits are checked before any conversion.
            // A JSON string or number is accepted.
            using var document = System.Text.Json.JsonDocument.ParseValue(ref reader);
            var raw = document.RootElement.ValueKind == System.Text.Json.JsonValueKind.String
                ? document.RootElement.GetString()!
                : document.RootElement.GetRawText();
            var match = System.Text.RegularExpressions.Regex.Match(
                raw.Trim(),
                @"^([+-]?)([0-9]*)(?:\.([0-9]*))?(?:[eE]([+-]?[0-9]+))?$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            if (!match.Success
                || match.Groups[2].Length + match.Groups[3].Length == 0
                || !decimal.TryParse(
                    raw,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var value))
                throw new SidecarRequestException(
                    "InvalidRequest",
                    "Use a decimal number within the supported range for calibration values.");

            var exponent = match.Groups[4].Success
                && int.TryParse(match.Groups[4].Value, out var parsedExponent)
                ? parsedExponent
                : 0;
            var inputDigits = (match.Groups[2].Value + match.Groups[3].Value).TrimStart('0');
            // The cast to long keeps the subtraction from overflowing when the exponent is near
            // the int range limits.
            var inputScale = match.Groups[3].Length - (long)exponent;
            var normalizedInput = inputDigits.TrimEnd('0');
            inputScale -= inputDigits.Length - normalizedInput.Length;
            inputDigits = normalizedInput;

            // The sign is kept out of the digit check here and on the input side.
            var parsedText = value.ToString(CultureInfo.InvariantCulture).TrimStart('-');
            var parsedParts = parsedText.Split('.');
            var parsedDigits = string.Concat(parsedParts).TrimStart('0');
            var parsedScale = parsedParts.Length == 2 ? parsedParts[1].Length : 0;
            var normalizedParsed = parsedDigits.TrimEnd('0');
            parsedScale -= parsedDigits.Length - normalizedParsed.Length;
            parsedDigits = normalizedParsed;

            // Rejects any value the decimal cannot hold without rounding. Digits and scale are
            // compared after trimming zeros, so "1.50" passes: both sides reduce to digits "15" at
            // scale 1. "1.5e2" reduces to "15" at scale -1, and 150m also gives "15" at scale -1.
            if (inputDigits != parsedDigits
                || (inputDigits.Length != 0 && inputScale != parsedScale))
                throw new SidecarRequestException(
                    "InvalidRequest",
                    "This calibration value has more precision than can be stored exactly (up to 28 decimal places). It has not been rounded or saved.");
            return value;
        }

        public override void Write(
            System.Text.Json.Utf8JsonWriter writer,
            decimal value,
            System.Text.Json.JsonSerializerOptions options)
        {
            // Written as a string, so clients that read JSON numbers as double keep every digit
            // and the trailing zeros.
            writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
        }
    }

    private sealed record MappingEdit(
        string Id,
        string Path,
        string Sha256,
        ImportProfile Profile,
        System.Text.Json.Nodes.JsonObject Document);

    private sealed record MappingRemoval(string Area, string Field);

    private sealed record DraftTextInput(string Key, string Value);

    private sealed record DraftTransferContext(
        string ShopId,
        string AccountId,
        string Namespace,
        string ShopName,
        string UserName,
        string SuggestedPath,
        bool CanBackUp);

    private sealed record ReminderReview(
        string Id,
        string Path,
        string AccountRevision,
        string PolicyRevision,
        string ConfigurationFingerprint,
        DueEmailSettings Settings,
        DueEmailPreview Preview,
        string DesignationRevision,
        DateTimeOffset Expires,
        bool ForSend);
}
