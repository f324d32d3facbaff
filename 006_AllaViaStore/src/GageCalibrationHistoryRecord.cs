using System;

namespace AllaVia.Store
{
    /// <summary>
    /// Projection of a single calibration event for a specific gage revision.
    /// </summary>
    public sealed record GageCalibrationHistoryRecord
    {
        /// <summary>
        /// Required members must be set in every object initializer; leaving one out fails to
        /// compile.
        /// </summary>
        public required string RevisionId { get; init; }
        public CalibrationState State { get; init; }
        public DateOnly PerformedOn { get; init; }
        public string? PerformedBy { get; init; }
        public string? Provider { get; init; }
        public DateTimeOffset RecordedAtUtc { get; init; }
        public required string RecordedBy { get; init; }
        public required string WorkType { get; init; }
        public required string AsFoundCondition { get; init; }
        public required string Outcome { get; init; }
        public string? CertificateNumber { get; init; }
        /// <summary>
        /// Null means no value was given, which stays distinct from a recorded zero.
        /// </summary>
        public decimal? ActualHours { get; init; }
        public decimal? ActualCost { get; init; }
        public string? Findings { get; init; }
    }
}
