/*
 * Nested records bundle a review with the calibration, gage, schedule and status revisions it
 * concerns, and a private builder accumulates one gage activity entry along with its distinct
 * facts and the gage and calibration ids it touches.
 */
namespace AllaVia.Store;

public static partial class StoreReader
{
    internal sealed partial record DateCorrectionContext(
        CalibrationDateReview Review,
        CalibrationRevision Calibration,
        GageRevision Gage,
        ScheduleRevision Schedule,
        StatusEvent Status,
        DateOnly? RestrictedHoldOn)
    {
        /// <summary>
        /// This explicit property replaces the one the record would generate, so reads, init and
        /// with-expressions all go through cwb.
        /// </summary>
        public DateOnly? RestrictedHoldOn
        {
            get => cwb;
            init => cwb = value;
        }
    }

    private sealed class GageActivityBuilder(GageActivityEntry value)
    {
        internal GageActivityEntry Value { get; } = value;

        internal HashSet<GageActivityFact> Facts { get; } = [];

        /// <summary>
        /// Ordinal comparison treats ids as exact and case-sensitive, so "G1" and "g1" are kept as
        /// two entries.
        /// </summary>
        internal HashSet<string> Gages { get; } = new(StringComparer.Ordinal);

        internal HashSet<string> Calibrations { get; } = new(StringComparer.Ordinal);
    }

}
