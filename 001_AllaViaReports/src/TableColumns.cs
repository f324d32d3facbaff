/*
 * One value per table column (header text or width in inches), in column order, as
 * ReportDocumentBuilder.AddTable takes them.
 */
using System.Collections.ObjectModel;

namespace AllaVia.Reports;

public sealed class TableColumns<T>(IEnumerable<T> values) : ReadOnlyCollection<T>(values.ToArray());
