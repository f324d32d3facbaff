/*
 * Contract for a titled report that writes its content into a document builder.
 */
namespace AllaVia.Reports;

public interface IPrintableReport
{
    string Title { get; }
    void Compose(ReportDocumentBuilder document);
}
