namespace AllaVia.Reports;

public enum ReportErrorCode
{
    MissingLicensedTo,
    InvalidReportData
}

/// <summary>
/// Code lets callers tell failure kinds apart without parsing the message.
/// </summary>
public sealed class ReportRenderException : Exception
{
    public ReportRenderException(ReportErrorCode code, string message) : base(message)
    {
        Code = code;
    }

    public ReportErrorCode Code { get; }
}
