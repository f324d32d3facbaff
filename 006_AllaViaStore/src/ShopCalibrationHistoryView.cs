namespace AllaVia.Store;

/// <summary>
/// Record equality compares Rows by list reference, not by row contents.
/// </summary>
public sealed record ShopCalibrationHistoryView(IReadOnlyList<ShopCalibrationHistoryRecord> Rows);
