namespace AllaVia.Store;

public static class StoreCompatibility
{
    /// <summary>
    /// With equal bounds, only schema version 26 falls in the readable range.
    /// </summary>
    public const int MinimumReadableSchemaVersion = 26;
    public const int MaximumReadableSchemaVersion = 26;
}
