namespace AllaVia.Store;

/// <summary>
/// Snapshot of the acting user: Windows SID, display name and machine name.
/// </summary>
public sealed record ActorSnapshot(
    string WindowsSid,
    string DisplayName,
    string MachineName)
{
    /// <summary>
    /// Not positional, so set by initializer and absent from Deconstruct.
    /// </summary>
    public string? AccountRevisionId { get; init; }
}
