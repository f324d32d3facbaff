using System.Linq;
using AllaVia.ForeignDb;

namespace AllaVia.Importing;

public static class ImportMappingCatalog
{
    /// <summary>
    /// Shared by the gage measurement plan and historical readings areas, each of which puts its
    /// own link field in front. Items are separated by '|' and each is "fieldKey:Label".
    /// </summary>
    private const string PointFields =
        "pointKind:Measurement type code|name:Point name|unit:Unit|nominal:Nominal|minimum:Minimum|maximum:Maximum|comments:Comments|precision:Decimal places|lowerTolerance:Lower tolerance|upperTolerance:Upper tolerance";

    /// <summary>
    /// Every area gets "key" as its first field, so no area can leave out a record key. For
    /// example, "name:Status name / code" becomes the fields key and name.
    /// </summary>
    private static ImportMappingArea Area(string key, string label, string note, string fields) => new(
        key, label, note,
        ("key:Record key (unique and nonblank)|" + fields).Split('|').Select(item =>
        {
            // Every item needs a colon, or parts[1] throws. The limit of 2 keeps any later colon
            // inside the label.
            var parts = item.Split(':', 2);
            return new ImportMappingField(parts[0], parts[1]);
        }).ToArray());

    /// <summary>
    /// Gages come first because Validate rejects a profile without a "gages" binding.
    /// </summary>
    public static IReadOnlyList<ImportMappingArea> Areas { get; } =
    [
        Area("gages", "Gages", "Select this table to start. Gage ID is the label on the tool; the record key links tables. Rows without a gage ID remain in Import review. Source interval fields are retained for review, not activated as recurring schedules.",
            "id:Gage ID|description:Description|notes:Notes|serial:Serial number|asset:Asset number|model:Model|unit:Unit|type:Tool type label|manufacturer:Manufacturer name|owner:Owner label|storage:Storage label|nextProvider:Next provider name|estimatedHours:Estimated calibration hours|estimatedCost:Estimated calibration cost|referenceStandard:Reference standard flag|traceability:Traceability identifier|resolution:Resolution|serviceDate:Service date|retirementDate:Retirement date|drawing:Drawing number|drawingDate:Drawing date|changeLevel:Change level|purchaseDate:Purchase date|purchaseCost:Purchase cost|statusKey:Status record key → Status definitions|assignment:Assignment label (not checkout)|nextDue:Posted next-due date|interval:Interval amount (source)|intervalUnit:Interval unit code (source)|lastCalibration:Last calibration date (source register)|range:Operating range (source)|upperTolerance:Upper tolerance (source)|lowerTolerance:Lower tolerance (source)|custom:Additional shop field (source)|photoPath:Primary photo path reference"),
        Area("statuses", "Status definitions", "A status name and its due-list flag are separate facts. Unknown meanings stay unresolved; choose code meanings during Review import.", "name:Status name / code|includeInDue:Participates in due list flag"),
        Area("calibrations", "Calibration history", "A completed calibration requires a linked gage, work date, confirmed completion and known result. Records missing these remain in Import review. Current gage details are not used as historical calibration details.",
            "gageKey:Gage record key → Gages|performedAt:Performed date / local time|outcome:Final outcome code|completed:Completed flag|asFoundCondition:As-found condition text|resultKey:Condition record key → As-found conditions|nextDue:Due date recorded at completion|performer:Performer name|department:Department label|workType:Work type label|findings:Findings|action:Action required|certificate:Certificate number|actualCost:Actual cost|actualHours:Actual hours|account:Account reference|customer:Customer reference|uncertainty:Uncertainty value|frozenDescription:Historical description|frozenModel:Historical model|frozenSerial:Historical serial number|frozenUnit:Historical unit|estimatedHours:Estimated hours|estimatedCost:Estimated cost|interval:Interval amount (source review)|intervalUnit:Interval unit code (source review)"),
        Area("results", "As-found conditions", "These labels describe condition on arrival, not final Pass / Fail.", "name:As-found condition label"),
        Area("gagePoints", "Gage measurement plans", "Select point-type code meanings during Review import. Unmapped or unsupported point types remain unresolved.", "gageKey:Gage record key → Gages|" + PointFields),
        Area("calibrationPoints", "Historical readings", "Use historical limits and observations, not today's plan. Missing as-left values stay blank; imported readings are not reevaluated.", "calibrationKey:Calibration record key → Calibration history|" + PointFields + "|asFound:As-found numeric value|asLeft:As-left numeric value|attributeResult:Attribute / visual result|limitedUse:Limited-use flag (requires review)"),
        Area("requiredStandards", "Required reference standards", "Relationships link existing measurement plan points to reference gages; suitability is not inferred.", "pointKey:Point record key → Gage measurement plans|standardKey:Standard record key → Gages"),
        Area("standardsAtUse", "Historical standards used", "Historical traceability and due dates must come from at-use records, not the current reference gage.", "pointKey:Point record key → Historical readings|standardKey:Standard record key → Gages|traceability:Traceability at use|nextDue:Due date at use"),
        Area("procedures", "Work instructions", "Requires a source effective date and text or explicitly supplied copied document. Old file paths are references only; they are never opened automatically.", "identity:Instruction ID|revision:Revision code|title:Title|effectiveDate:Effective date|text:Instruction text|path:Document path reference"),
        Area("gageInstructions", "Gage instruction links", "Select links between gages and instruction revisions.", "gageKey:Gage record key → Gages|procedureKey:Instruction record key → Work instructions"),
        Area("calibrationInstructions", "Historical instruction links", "Retained for review only. A link alone does not identify the document version used for the calibration.", "calibrationKey:Calibration record key → Calibration history|procedureKey:Instruction record key → Work instructions"),
        Area("files", "Calibration file references", "File paths are references only. Supply exact copied files separately during Review import; missing files remain visible.", "calibrationKey:Calibration record key → Calibration history|path:File path reference|description:Description")
    ];
}

/// <summary>A shop-specific mapping from visible source columns to canonical key areas.</summary>
public sealed record ImportProfile
{
    /// <summary>Schema version for the mapping file.</summary>
    public int Version { get; init; } = 1;

    /// <summary>Stable identity of the source database family or report.</summary>
    public required Guid SourceLineage { get; init; }

    /// <summary>Display name chosen by whoever reviews the mapping.</summary>
    public required string DisplayName { get; init; }

    /// <summary>Source shop time zone used to anchor legacy dates without an explicit time. Required.</summary>
    public required string ShopTimeZoneId { get; init; }

    /// <summary>Keys are canonical areas such as "gages", "calibrationPoints" and "procedures".</summary>
    public required Dictionary<string, ImportTableBinding> Tables { get; init; }

    /// <summary>Every distinct point-type code must be explicitly mapped; nothing falls back from unit or punctuation.</summary>
    public Dictionary<string, string> PointKinds { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Status meanings are explicit too; unknown values are retained as unresolved provenance.</summary>
    public Dictionary<string, string> StatusMeanings { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Outcome codes that are known. Any other value remains exactly as the source says.</summary>
    public Dictionary<string, string> Outcomes { get; init; } = new(StringComparer.Ordinal);

    /// <summary>Unit codes/labels usable when a source has a numeric interval and unit. A unit meaning does not by itself establish recurrence.</summary>
    public Dictionary<string, string> IntervalUnits { get; init; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Throws ArgumentException at the first problem found. With no inspection, only the profile's
    /// own shape is checked. With one, every bound table and column must also exist in the
    /// inspected source.
    /// </summary>
    public void Validate(ForeignDatabaseInspection? inspection = null)
    {
        // The dictionaries can still arrive null from deserialization despite their initializers.
        // Area names are compared with Except's default string equality, which is case-sensitive.
        if (Version != 1 || SourceLineage == Guid.Empty || string.IsNullOrWhiteSpace(DisplayName) || Tables is null
            || !Tables.ContainsKey("gages") || Tables.Keys.Except(ImportSource.Areas).Any()
            || PointKinds is null || StatusMeanings is null || Outcomes is null || IntervalUnits is null)
            throw new ArgumentException("The import profile is incomplete or contains unsupported areas.");
        // Checked first so that a null id gives this message instead of reaching
        // FindSystemTimeZoneById.
        if (string.IsNullOrWhiteSpace(ShopTimeZoneId)) throw new ArgumentException("Select the source shop's time zone explicitly.");
        // The zone is looked up only to prove it exists, and the result is discarded. Only
        // not-found and invalid-zone errors become ArgumentException; any other exception
        // propagates.
        try { TimeZoneInfo.FindSystemTimeZoneById(ShopTimeZoneId); }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException) { throw new ArgumentException("Select a supported shop time zone.", exception); }
        // Exact lowercase match, so "Days" is rejected. An empty map passes.
        if (IntervalUnits.Values.Any(value => value is not ("days" or "months" or "years")))
            throw new ArgumentException("Interval units must explicitly map to days, months or years. Unit decoding does not establish recurrence.");
        // Tables cannot be null here because the first check would already have thrown.
        foreach (var (name, binding) in Tables!)
        {
            // A binding must name its table and map "key" to a nonblank column. A blank field name
            // or column anywhere in the binding rejects the whole profile.
            if (binding is null || string.IsNullOrWhiteSpace(binding.Table) || binding.Fields is null
                || !binding.Fields.TryGetValue("key", out var key) || string.IsNullOrWhiteSpace(key)
                || binding.Fields.Any(f => string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Value)))
                throw new ArgumentException($"The {name} binding needs explicit field and key names.");
            if (inspection is not null)
            {
                // Table names match ordinally and case-sensitively. Two inspected tables with the
                // same name make SingleOrDefault throw InvalidOperationException.
                var table = inspection.Tables.SingleOrDefault(t => t.Name == binding.Table);
                // Only kind "table" passes, so views and skipped objects are rejected.
                if (table is null || table.Kind != "table" || table.SkippedReason is not null)
                    throw new ArgumentException($"The {name} source table is missing or is not a supported ordinary table. Inspect the source again.");
                // Column matching is ordinal and case-sensitive. Only mapped columns are checked,
                // and two fields may name the same column.
                var columns = table.Columns.Select(c => c.Name).ToHashSet(StringComparer.Ordinal);
                if (binding.Fields.Values.Any(column => !columns.Contains(column)))
                    throw new ArgumentException($"The {name} profile names a source column that is missing. Inspect the source again.");
            }
        }
    }
}

public sealed record ImportTableBinding
{
    /// <summary>Verified source object. Views remain unsupported until an explicit procedure establishes them.</summary>
    public required string Table { get; init; }

    /// <summary>Canonical field key -> visible source column. Every used key and every displayed data area must be named here.</summary>
    public required Dictionary<string, string> Fields { get; init; }
}

/// <summary>
/// RequiresReview defaults to true, so an issue needs review unless the caller passes false.
/// </summary>
public sealed record ImportIssue(string Code, string Area, string? SourceKey, string Message, bool RequiresReview = true);
