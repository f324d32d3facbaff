using System.Collections.Generic;

namespace AllaVia.Store
{
    /// <summary>
    /// Activation input supplied by the caller immediately before a
    /// calibration is activated.
    /// </summary>
    public sealed record CalibrationEvidenceSnapshot(
        CalibrationRecordView Calibration,
        CalibrationRevision Facts,
        ShopRevision Shop,
        RecordFileView Files,
        IReadOnlyList<ApprovalHistoryView> Approvals,
        bool? AdjustmentRecorded = null);
}
