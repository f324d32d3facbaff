using AllaVia.ForeignDb;

namespace AllaVia.Importing;

public sealed record ImportRowDifference(string Area, string SourceKey, string State,
    IReadOnlyList<ImportFieldDifference> Fields);

public sealed record ImportCopyComparison(IReadOnlyList<ImportAreaDifference> Areas,
    IReadOnlyList<ImportRowDifference> Differences,
    IReadOnlyDictionary<string, ForeignSourceFingerprint> LeftSource,
    IReadOnlyDictionary<string, ForeignSourceFingerprint> RightSource);

/// <summary>Compares the selected rows of two source copies field by field, shortening long values.</summary>
public static class ImportComparison
{
    /// <summary>
    /// Areas, row keys and field names are all walked in ordinal order, so the same two copies
    /// always report in the same order.
    /// </summary>
    public static ImportCopyComparison Compare(string leftPath, string rightPath, ImportProfile profile)
    {
        ImportSource left = new(leftPath, profile), right = new(rightPath, profile);
        List<ImportAreaDifference> areas = []; List<ImportRowDifference> changes = [];
        foreach (string area in profile.Tables.Keys.Order(StringComparer.Ordinal))
        {
            Dictionary<string, SourceRow> a = left.Index(area), b = right.Index(area);
            int same = 0, changed = 0, onlyA = 0, onlyB = 0;
            foreach (string key in a.Keys.Union(b.Keys, StringComparer.Ordinal).Order(StringComparer.Ordinal))
            {
                a.TryGetValue(key, out SourceRow? ra); b.TryGetValue(key, out SourceRow? rb);
                List<ImportFieldDifference> fields = [];
                // A row present on one side only lists each of its fields against an absent cell.
                foreach (string field in (ra?.Raw.Cells.Keys ?? []).Union(rb?.Raw.Cells.Keys ?? [], StringComparer.Ordinal).Order(StringComparer.Ordinal))
                {
                    ForeignCell? va = ra == null ? null : ra.Raw.Cells.GetValueOrDefault(field), vb = rb == null ? null : rb.Raw.Cells.GetValueOrDefault(field);
                    // When no mapping targets this field, the mapped name is left as the default.
                    if (!Equals(va, vb)) fields.Add(new(field, profile.Tables[area].Fields.FirstOrDefault(mapping => mapping.Value == field).Key, Display(va), Display(vb)));
                }
                // Only a row present on both sides with no differing field counts as unchanged.
                if (ra != null && rb != null && fields.Count == 0) same++;
                else
                {
                    string state = ra == null ? "only-right" : rb == null ? "only-left" : "changed";
                    if (ra == null) onlyB++; else if (rb == null) onlyA++; else changed++;
                    changes.Add(new(area, key, state, fields));
                }
            }
            areas.Add(new(area, a.Count, b.Count, same, changed, onlyA, onlyB));
        }
        ForeignDatabaseReader.VerifySourceUnchanged(leftPath, left.Data.Source); ForeignDatabaseReader.VerifySourceUnchanged(rightPath, right.Data.Source);
        return new(areas, changes, left.Data.Source, right.Data.Source);
    }

    /// <summary>
    /// Missing cells show as "absent". Values over 500 characters keep their first 500 and are
    /// flagged, so a 620-character value becomes 500 with the flag set.
    /// </summary>
    private static ImportComparedValue Display(ForeignCell? cell)
        => cell == null ? new("absent", null, false) : new(cell.Kind, cell.Value?.Length > 500 ? cell.Value[..500] : cell.Value, cell.Value?.Length > 500);
}
