using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using AllaVia.ForeignDb;

namespace AllaVia.Importing;

internal sealed class ImportSource
{
    private readonly ImportProfile profile;
    internal ForeignTransferSnapshot Data { get; }
    internal List<ImportIssue> Issues { get; } = [];
    internal ImportSource(string path, ImportProfile profile)
    {
        this.profile = profile;
        // Validated first without source metadata, before the file is opened, then again against
        // the inspected tables after reading.
        profile.Validate(null);
        // Several areas may bind to the same table, so each table is read only once.
        Data = new ForeignDatabaseReader().ReadSelectedTables(path, [.. profile.Tables.Values.Select(t => t.Table).Distinct(StringComparer.Ordinal)]);
        profile.Validate(Data.Inspection);
    }
    internal IEnumerable<SourceRow> Rows(string area)
    {
        // An area the profile does not map yields no rows instead of failing.
        if (!profile.Tables.TryGetValue(area, out var binding)) { return []; }
        // Rows share the Issues list, so warnings raised while reading field values collect here.
        return Data.Tables[binding.Table].Select(row => new SourceRow(area, binding, row, Issues));
    }
    internal Dictionary<string, SourceRow> Index(string area)
    {
        var result = new Dictionary<string, SourceRow>(StringComparer.Ordinal);
        foreach (var row in Rows(area))
        { if (row.Key is null || !result.TryAdd(row.Key, row)) { throw new InvalidDataException($"The {area} source has missing or duplicate identities; no trial will be created."); } }
        return result;
    }
    internal static readonly string[] Areas = ["gages", "statuses", "calibrations", "results", "gagePoints", "calibrationPoints", "requiredStandards", "standardsAtUse", "procedures", "gageInstructions", "calibrationInstructions", "files"];
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 bytes.
    /// </summary>
    internal static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
