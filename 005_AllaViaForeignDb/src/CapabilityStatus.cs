namespace AllaVia.ForeignDb;

/// <summary>The bounded read state of a foreign-database capability.</summary>
public enum CapabilityStatus
{
    /// <summary>
    /// Member order sets the values: Missing is 0, the default.
    /// </summary>
    Missing,
    Done,
}
