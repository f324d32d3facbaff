using AllaVia.Store;

namespace AllaVia.Due;

public sealed record DueWorkloadSummary(int Count, WorkloadEstimate Hours, WorkloadEstimate Cost);

public static class DueWorkload
{
    /// <summary>
    /// Every bucket gets an entry; an empty one has Count 0 and null totals. A classified row whose
    /// gage has no current row throws here.
    /// </summary>
    public static IReadOnlyDictionary<DueBucket, DueWorkloadSummary> Summarize(
        RegisterSnapshot snapshot,
        IReadOnlyList<DueClassificationRow> classified)
    {
        // Throws if two current rows share a GageUuid.
        var current = SnapshotCurrent.Rows(snapshot.Gages).ToDictionary(gage => gage.GageUuid);
        var buckets = classified.ToLookup(row => row.Bucket);
        return Enum.GetValues<DueBucket>().ToDictionary(
            bucket => bucket,
            bucket =>
            {
                var gages = buckets[bucket].Select(row => current[row.GageUuid]).ToArray();
                return new DueWorkloadSummary(gages.Length,
                    Sum(gages.Select(gage => gage.EstimatedCalibrationHours)),
                    Sum(gages.Select(gage => gage.EstimatedCalibrationCost)));
            });
    }

    /// <summary>
    /// Adds exactly through BigInteger, so large totals never overflow decimal. Nulls count as
    /// unknown and negatives as negative; neither joins the total.
    /// </summary>
    private static WorkloadEstimate Sum(IEnumerable<decimal?> values)
    {
        var known = 0;
        var unknown = 0;
        var negative = 0;
        var total = System.Numerics.BigInteger.Zero;
        var scale = 0;
        foreach (var real in values)
        {
            if (real is null)
            {
                unknown++;
                continue;
            }
            if (real < 0)
            {
                negative++;
                continue;
            }
            known++;
            var bits = decimal.GetBits(real.Value);
            var digits = new System.Numerics.BigInteger(unchecked((uint)bits[2])) << 64 |
                new System.Numerics.BigInteger(unchecked((uint)bits[1])) << 32 |
                unchecked((uint)bits[0]);
            var valueScale = (bits[3] >> 16) & 0xFF;
            // Rescale the running total to the finer scale: 1.5 (15, scale 1) then 2.25 (225,
            // scale 2) gives 150 + 225 = 375 at scale 2, which is 3.75.
            if (valueScale > scale)
            {
                total *= System.Numerics.BigInteger.Pow(10, valueScale - scale);
                scale = valueScale;
            }
            total += digits * System.Numerics.BigInteger.Pow(10, scale - valueScale);
        }
        if (known == 0)
        {
            return new WorkloadEstimate(null, known, unknown, negative);
        }
        // Padding keeps a leading zero: 5 at scale 2 becomes "005", then "0.05".
        var text = total.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(scale + 1, '0');
        if (scale > 0)
        {
            // Trailing zeros go, so 3.750 reads "3.75" and 2.00 reads "2".
            text = text.Insert(text.Length - scale, ".").TrimEnd('0').TrimEnd('.');
        }
        return new WorkloadEstimate(text, known, unknown, negative);
    }
}
