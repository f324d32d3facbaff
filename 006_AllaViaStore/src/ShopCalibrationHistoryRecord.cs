using System;

namespace AllaVia.Store
{
    /// <summary>
    /// Projection of a single calibration event across the entire shop.
    /// </summary>
    public sealed record ShopCalibrationHistoryRecord
    {
        /// <summary>
        /// Same fields as the per-revision record plus gage identity and next due date; required
        /// members must be set in every initializer.
        /// </summary>
        public required string RevisionId { get; init; }
        /// <summary>
        /// Not required, so an initializer that omits it leaves Guid.Empty.
        /// </summary>
        public Guid GageUuid { get; init; }
        public required string HumanGageId { get; init; }
        public required string Description { get; init; }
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
        public decimal? ActualHours { get; init; }
        public decimal? ActualCost { get; init; }
        public string? Findings { get; init; }
        public DateOnly? NextDueDate { get; init; }
    }
}
