/*
 * Defines two error codes that classify report failures.
 */
namespace AllaVia.Reports;

public enum ReportErrorCode
{
    MissingLicensedTo,
    InvalidReportData
}
