/*
 * Carries a ReportErrorCode with a message meant to be shown directly to users.
 */
namespace AllaVia.Reports;

/// <summary>Sanitised, actionable rendering failure.</summary>
public sealed class ReportRenderException : Exception
{
    public ReportRenderException(ReportErrorCode code, string message) : base(message) => Code = code;
    public ReportErrorCode Code { get; }
}
