namespace AllaVia.Store;

/// <summary>The fixed slice-1 field-type set (architecture §5.8.7).</summary>
public enum CustomFieldType
{
    Text,
    Number,
    Date,
    List,
    Boolean
}

/// <summary>Result-entry mode, fixed at verification-type creation (PRD §3.4.5).</summary>
public enum TestPointKind
{
    Variable,
    Attribute
}

/// <summary>
/// By declaration order Absolute is 0 and Percent 1, so default(ToleranceKind) is Absolute.
/// </summary>
public enum ToleranceKind
{
    Absolute,
    Percent
}

/// <summary>The four conditions behind a schedule, so a blank cannot smuggle NotApplicable.</summary>
public enum ScheduleMeaning
{
    Scheduled,
    NoSchedule,
    NeverCalibrated,
    NotApplicable,
    NotScheduled = NoSchedule,
    InitialPending = NeverCalibrated,
    Manual = Scheduled
}
