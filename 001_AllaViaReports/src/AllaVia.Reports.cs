namespace AllaVia.Reports;

/// <summary>A report that lays itself out through a <see cref="ReportDocumentBuilder"/>.</summary>
public interface IPrintableReport
{
    string Title { get; }
    /// <summary>
    /// Implementations write all content through the given builder.
    /// </summary>
    void Compose(ReportDocumentBuilder document);
}
