namespace AllaVia.Store;

public static class GageRetirement
{
    /// <summary>
    /// A null status, or the exact meaning "unverified_import" (case-sensitive), never counts as
    /// retired, whatever the name.
    /// </summary>
    public static bool IsRetiredStatus(StatusDefinitionRevision status)
        => status is not null && status.Meaning != "unverified_import"
            && (string.Equals(status.Meaning, "retired", StringComparison.OrdinalIgnoreCase)
            || string.Equals(status.Name.Trim(), "retired", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A retirement date on asOf counts.
    /// </summary>
    public static bool IsRetired(GageRevision gage, StatusDefinitionRevision status, DateOnly asOf)
        => gage.RetirementDate is { } retirementDate && retirementDate <= asOf || IsRetiredStatus(status);
}
