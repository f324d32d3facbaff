using System.Text.Json;

namespace AllaVia.Store;

public sealed record RestrictedUseView(string ApprovalRevisionId, string CalibrationRevisionId,
    RestrictedUseInput Range, string ReviewedBy, DateOnly EffectiveOn, bool Available);

public static class RestrictedUse
{
    public const string Status = "Restricted use";
    public const string StatusMeaning = "reviewed_restricted_use";
    /// <summary>
    /// Web defaults match camelCase names without regard to case; numbers may also arrive as
    /// strings such as "0.5".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString };

    internal static bool IsRelease(string kind) => kind is "release" or "restricted-release";
    internal static bool IsRestricted(string kind) => kind is "restricted-release"
        or "recorded-restricted-release";

    public static RestrictedUseInput? ReadRange(ManagerApprovalRequest request)
    {
        // Only restricted kinds carry limits; every other kind yields null rather than an error.
        if (!IsRestricted(request.Kind)) { return null; }
        try
        {
            using var document = JsonDocument.Parse(request.SnapshotJson);
            var root = document.RootElement;
            // Snapshots may nest the fields under "input" or hold them at the root.
            var input = root.TryGetProperty("input", out var nested) ? nested : root;
            var range = input.GetProperty("restriction").Deserialize<RestrictedUseInput>(Json);
            // Minimum equal to Maximum is allowed. Throwing JsonException sends this into the same
            // integrity error as a parse failure.
            if (range is null || range.Minimum > range.Maximum
                || string.IsNullOrWhiteSpace(range.Unit)
                || string.IsNullOrWhiteSpace(range.Conditions)
                || string.IsNullOrWhiteSpace(range.Verification))
            { throw new JsonException("Incomplete restricted range."); }
            return range;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException
            or InvalidOperationException)
        { throw new StoreIntegrityException("The saved restricted-use review is incomplete or unreadable. Its limits cannot be shown reliably."); }
    }

    /// <summary>
    /// Invariant culture keeps "." as the decimal point, e.g. "0.5 to 2.5 mm" on any locale.
    /// </summary>
    public static string Describe(RestrictedUseInput range) => $"{
        range.Minimum.ToString(System.Globalization.CultureInfo.InvariantCulture)} to {
        range.Maximum.ToString(System.Globalization.CultureInfo.InvariantCulture)} {range.Unit}";
}
