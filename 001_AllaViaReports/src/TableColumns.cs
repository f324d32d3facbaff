/*
 * One value per table column (header text or width in inches), in column order, as
 * ReportDocumentBuilder.AddTable takes them.
 */
using System.Collections;

namespace AllaVia.Reports;

public sealed class TableColumns<T> : IReadOnlyList<T>
{
    private readonly T[] values;

    public TableColumns(IEnumerable<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        this.values = values.ToArray();
    }

    public int Count => values.Length;

    public T this[int index] => values[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)values).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
