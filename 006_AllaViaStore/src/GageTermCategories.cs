namespace AllaVia.Store;

public static class GageTermCategories
{
    public const string Status = "status";
    public const string Kind = "kind";
    public const string Assignment = "assignment";
    public const string Manufacturer = "manufacturer";
    public const string MeasurementUnit = "measurement_unit";
    public const string StorageLocation = "storage_location";
    public const string Owner = "owner";
    public const string Calibrator = "calibrator";
    public const string Supplier = "supplier";
    /// <summary>
    /// Lists every category constant once, in declaration order. A new category must be added here
    /// as well.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Status, Kind, Assignment, Manufacturer, MeasurementUnit, StorageLocation, Owner, Calibrator, Supplier,
    ];
}
