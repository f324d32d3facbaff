using System.Text.Json;

namespace AllaVia.Store;

/// <summary>
/// One governed term as the manual editor's dropdowns show it: the render-time display name plus
/// the revision identity an attachment write resolves through. A retired term stays in this list
/// (flagged by <see cref="IsRetired"/>) so an existing attachment keeps rendering its value.
/// </summary>
public sealed record GageTermOption(string Category, string RevisionId, string DisplayName, string TargetType, bool IsRetired, bool? ParticipatesInDueList = null,
    string? MergeGroup = null, string? Details = null, string? MergedInto = null);

/// <summary>
/// A gage's current record plus its historical chain (current first), each version carrying
/// who/when/reason/change_set for the History/Provenance tab. The tab reads this sealed source
/// untouched; nothing is derived from free-text reason (GDD 01.3). <see cref="Calibrations"/>
/// resolves each non-null CalibrationHistoryId; <see cref="Activity"/> lists the gage's own
/// change records. Sealed (GDD 01.5).
/// </summary>
public sealed record GageRecordView(
    GageRecordVersion Current,
    IReadOnlyList<GageRecordVersion> History,
    IReadOnlyList<GageCalibrationHistoryRecord>? Calibrations = null,
    IReadOnlyList<GageActivityEntry>? Activity = null
);

/// <summary>The change-editor vocabularies, each already projected to its latest active or retired revision.</summary>
public sealed record GageTermOptions(
    IReadOnlyList<GageTermOption> Statuses,
    IReadOnlyList<GageTermOption> Kinds,
    IReadOnlyList<GageTermOption> Assignments,
    IReadOnlyList<GageTermOption> Manufacturers,
    IReadOnlyList<GageTermOption> MeasurementUnits,
    IReadOnlyList<GageTermOption>? StorageLocations = null,
    IReadOnlyList<GageTermOption>? Owners = null,
    IReadOnlyList<GageTermOption>? Calibrators = null,
    IReadOnlyList<GageTermOption>? Suppliers = null,
    IReadOnlyList<GageReferenceStandardOption>? ReferenceStandards = null,
    IReadOnlyList<GageProcedureOption>? Procedures = null,
    IReadOnlyList<GageCustomFieldDefinitionOption>? CustomFieldDefinitions = null,
    IReadOnlyList<SkipCalendarRevision>? Calendars = null
);
