/*
 * Checks the writer runs before it saves: the gage form's ID, that an edited or
 * merged directory entry is still active, that a custom field value fills only its own type's
 * slot, and (CalibrationAdjustmentChecks) that an adjusted calibration records as-found and
 * as-left results. Also finds the stored spreadsheet receipt of a batch or review, and an
 * organization's display name.
 */
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter
{
    /// <summary>
    /// Checks the gage form before any transaction opens: the Gage ID must be present, trimmed and
    /// free of control characters.
    /// </summary>
    private static void ValidateGageInput(GageRecordInput input)
    {
        if (string.IsNullOrWhiteSpace(input.HumanGageId) || input.HumanGageId != input.HumanGageId.Trim()
            || input.HumanGageId.Length > 80 || input.HumanGageId.Any(char.IsControl))
            throw new InvalidStoreCommandException("Enter a Gage ID of up to 80 characters without leading or trailing spaces.");
    }

    /// <summary>
    /// A saved entry can be edited or merged only while it is active.
    /// </summary>
    private static void Allowed(RegisterRow row, string category)
    {
        if (row is not (PersonRevision { IsActive: true } or OrganizationRevision { IsActive: true } or PlaceRevision { IsActive: true }))
            throw new InvalidStoreCommandException($"This {category.Replace('_', ' ')} entry is inactive. Choose a current entry.");
    }

    /// <summary>Display name of an organization revision, or null when none is referenced.</summary>
    private string? OrganizationName(SqliteTransaction transaction, string? revisionId) =>
        revisionId is null ? null : ReadRows<OrganizationRevision>(transaction)
            .SingleOrDefault(row => row.RevisionId == revisionId)?.DisplayName;

    /// <summary>The stored spreadsheet receipt of one import batch.</summary>
    private static bool IsReceiptForBatch(UnmappedLeftover leftover, string batchId) =>
        leftover.SourceEntityType == "spreadsheet_receipt" && leftover.SourceExternalKey == batchId;

    /// <summary>A stored spreadsheet receipt for the review id, whatever its batch.</summary>
    private static bool IsReceiptForReview(UnmappedLeftover leftover, string reviewId) =>
        leftover.SourceEntityType == "spreadsheet_receipt" && leftover.EntityId == $"spreadsheet:{reviewId}";

    /// <summary>
    /// Only the slot of the value's own type may hold a value; every other slot stays empty.
    /// </summary>
    private static void ValidateCustomFieldValue(CustomFieldValue value)
    {
        var filled = new[]
        {
            (CustomFieldType.Text, value.TextValue is not null),
            (CustomFieldType.Number, value.NumberValue is not null),
            (CustomFieldType.Date, value.DateValue is not null),
            (CustomFieldType.List, value.ListItemRevisionId is not null),
            (CustomFieldType.Boolean, value.BooleanValue is not null)
        };
        if (filled.Any(slot => slot.Item2 && slot.Item1 != value.ValueType))
            throw new InvalidStoreCommandException($"Custom field value '{value.ExternalKey}' holds a value of another type.");
    }
}

/// <summary>Checks that an adjusted calibration records what was adjusted.</summary>
internal static class CalibrationAdjustmentChecks
{
    /// <summary>
    /// An adjusted calibration needs at least one observation with both an as-found and an as-left
    /// result: from the readings sent with the input, or when none are sent, from the saved
    /// readings of the calibration revision.
    /// </summary>
    internal static void Demand(CalibrationRecordInput input, string? calibrationRevisionId,
        IReadOnlyList<CalibrationPlanPointFreeze> points, IReadOnlyList<Reading> readings,
        IReadOnlyList<ReadingAttributePair> pairs)
    {
        static bool Both(AttributeReadingInput? pair) =>
            !string.IsNullOrWhiteSpace(pair?.AsFound) && !string.IsNullOrWhiteSpace(pair?.AsLeft);
        bool recorded;
        if (input.Readings.Count > 0)
        {
            recorded = input.Readings.Any(reading =>
                reading.AsFoundValue is not null && reading.AsLeftValue is not null || Both(reading.AttributeReadings)
                || reading.Repeats.Any(repeat => repeat.AsFoundValue is not null && repeat.AsLeftValue is not null || Both(repeat.AttributeReadings)));
        }
        else
        {
            var planPoints = points.Where(point => point.CalibrationRevisionId == calibrationRevisionId)
                .Select(point => point.RevisionId).ToHashSet(StringComparer.Ordinal);
            var saved = readings.Where(reading => reading.CalibrationRevisionId == calibrationRevisionId
                && planPoints.Contains(reading.CalibrationPlanPointRevisionId)).ToArray();
            var savedIds = saved.Select(reading => reading.RevisionId).ToHashSet(StringComparer.Ordinal);
            recorded = saved.Any(reading => reading.AsFoundValue is not null && reading.AsLeftValue is not null)
                || pairs.Any(pair => savedIds.Contains(pair.ReadingRevisionId)
                    && !string.IsNullOrWhiteSpace(pair.AsFound) && !string.IsNullOrWhiteSpace(pair.AsLeft));
        }
        if (!recorded)
            throw new InvalidStoreCommandException("An adjusted calibration must record both as-found and as-left results for at least one point.");
    }
}
