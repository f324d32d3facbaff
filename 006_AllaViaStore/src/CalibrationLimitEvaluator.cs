using System.Numerics;
using System.Globalization;

namespace AllaVia.Store;

/// <summary>Automatic comparison limits and values preserved for every repeat.</summary>
public sealed record ReadingLimitResult(
    int? RepeatNumber, string? LowerLimit, string? UpperLimit, string AsFound, string AsLeft, string Explanation);
/// <summary>Pure limit and as-found/as-left interpretation for entered reading data. No persistence or document decision.</summary>
public sealed record ReadingLimitPreview(int ReadingIndex, string? PointName, IReadOnlyList<ReadingLimitResult> Results);

/// <summary>Decimal-exact pure evaluation of reading limits.</summary>
public static class CalibrationLimitEvaluator
{
    public const string RuleVersion = "numeric-limits-v1";

    public static IReadOnlyList<ReadingLimitResult> Evaluate(
        CalibrationPlanPointFreeze point, CalibrationReadingInput reading)
    {
        var (lower, upper, problem) = Limits(point, reading.Unit);
        string? AsString(Exact? value) => value is { } limit ? limit.ToString() : null;
        ReadingLimitResult Compare(int? repeat, decimal? found, decimal? left)
            => new(repeat, AsString(lower), AsString(upper), Status(found), Status(left),
                problem ?? ((string.IsNullOrWhiteSpace(point.Unit)
                    ? "Neither the point nor reading records a unit. " : "")
                    + "Inclusive comparison with the frozen limits; no rounding, unit conversion or uncertainty guard band. The final calibration decision is separate."));
        string Status(decimal? value)
        {
            // Once the limits have a problem, every row reports the same status whatever was
            // entered.
            if (problem is not null) return point.Kind == TestPointKind.Attribute ? "Manual check" : "Needs review";
            if (lower is null && upper is null) return "No limits";
            if (value is null) return "Not entered";
            var e = Exact.From(value.Value);
            // Limits are inclusive, and a missing side is unbounded.
            return lower is not null && e.CompareTo(lower.Value) < 0 || upper is not null && e.CompareTo(upper.Value) > 0
                ? "Outside limits" : "Within limits";
        }
        // The main reading comes first with no repeat number. Repeats follow in the order given,
        // and null repeats add nothing.
        return new[] { Compare(null, reading.AsFoundValue, reading.AsLeftValue) }
            .Concat((reading.Repeats ?? []).Select(r => Compare(r.RepeatNumber, r.AsFoundValue, r.AsLeftValue)))
            .ToArray();
    }

    private static (Exact? Lower, Exact? Upper, string? Problem) Limits(
        CalibrationPlanPointFreeze point, string readingUnit)
    {
        if (point.Kind == TestPointKind.Attribute)
            return (null, null, "Attribute checks retain the operator's recorded result; text is not guessed to mean Pass or Fail.");
        if (point.Kind != TestPointKind.Measurement || !Enum.IsDefined(point.ToleranceKind))
            return (null, null, "This point's result or tolerance type needs review.");
        if (!string.IsNullOrWhiteSpace(point.FormulaText))
            return (null, null, "This point contains a formula. Its meaning must be resolved before an automatic comparison; the original formula and readings are retained.");
        // Null and blank units both count as empty, so a point and reading that both lack a unit
        // still pass this check.
        if (!StringComparer.Ordinal.Equals(point.Unit?.Trim() ?? "", readingUnit?.Trim() ?? ""))
            return (null, null, "The reading unit and frozen point unit differ or one is missing. No unit conversion has been assumed.");
        Exact? lower = point.Minimum is { } m ? Exact.From(m) : null;
        Exact? upper = point.Maximum is { } M ? Exact.From(M) : null;
        if (point.LowerTolerance is < 0 || point.UpperTolerance is < 0)
            return (null, null, "Enter lower and upper tolerances as nonnegative magnitudes.");

        if (point.LowerTolerance is not null || point.UpperTolerance is not null)
        {
            if (point.Nominal is not { } nominalValue)
                return (null, null, "A nominal value is needed to interpret the recorded tolerances.");
            var nominal = Exact.From(nominalValue);
            // The absolute nominal keeps a percent offset nonnegative, so a negative nominal still
            // gets lower below upper.
            Exact Offset(decimal tolerance) => point.ToleranceKind == ToleranceKind.Percent
                ? (nominal.Abs() * Exact.From(tolerance)).Percent() : Exact.From(tolerance);

            if (point.LowerTolerance is { } lt)
            {
                var computed = nominal - Offset(lt);
                // CompareTo is used instead of record equality, which would treat 1.5 and 1.50 as
                // different.
                if (lower is not null && lower.Value.CompareTo(computed) != 0)
                    return (null, null, "The minimum conflicts with nominal minus lower tolerance. Review the plan instead of silently choosing a limit.");
                lower = computed;
            }
            if (point.UpperTolerance is { } ut)
            {
                var computed = nominal + Offset(ut);
                if (upper is not null && upper.Value.CompareTo(computed) != 0)
                    return (null, null, "The maximum conflicts with nominal plus upper tolerance. Review the plan instead of silently choosing a limit.");
                upper = computed;
            }
        }

        // Only checked when both limits exist.
        if (lower is { } l && upper is { } u && l.CompareTo(u) > 0)
            return (null, null, "The minimum exceeds the maximum. Review the frozen plan.");
        return (lower, upper, null);
    }

    private readonly record struct Exact(BigInteger Coefficient, int Scale) : IComparable<Exact>
    {
        /// <summary>Decimal.GetBits provides the exact base-10 representation of a .NET decimal.</summary>
        public static Exact From(decimal value)
        {
            var b = decimal.GetBits(value);
            var unsigned = (((BigInteger)(uint)b[2] << 64) | ((BigInteger)(uint)b[1] << 32) | (uint)b[0]);
            // The sign is bit 31 of the flags word and the scale is bits 16 to 23, so 1.50m
            // becomes coefficient 150 with scale 2.
            return new((b[3] & int.MinValue) == 0 ? unsigned : -unsigned, (b[3] >> 16) & 0x7f);
        }
        /// <summary>
        /// Only valid when the scale is at least Scale. Callers always pass the larger of both
        /// scales.
        /// </summary>
        private BigInteger At(int scale) => Coefficient * BigInteger.Pow(10, scale - Scale);
        /// <summary>
        /// Both values are rescaled to a common scale first, so 1.5 and 1.50 compare equal.
        /// </summary>
        public int CompareTo(Exact other) { int s = Math.Max(Scale, other.Scale); return At(s).CompareTo(other.At(s)); }
        public static Exact operator +(Exact a, Exact b) { int s = Math.Max(a.Scale, b.Scale); return new(a.At(s) + b.At(s), s); }
        public static Exact operator -(Exact a, Exact b) => a + new Exact(-b.Coefficient, b.Scale);
        public static Exact operator *(Exact a, Exact b) => new(a.Coefficient * b.Coefficient, a.Scale + b.Scale);
        public Exact Abs() => new(BigInteger.Abs(Coefficient), Scale);
        /// <summary>
        /// Adding 2 to the scale divides by 100 exactly. Nominal 25 with 2 percent gives 50 at
        /// scale 0, which becomes 0.50.
        /// </summary>
        public Exact Percent() => new(Coefficient, Scale + 2);
        public override string ToString()
        {
            if (Coefficient.IsZero) return "0";
            // Padding supplies the leading zero, so coefficient 5 at scale 3 prints as 0.005.
            string digits = BigInteger.Abs(Coefficient).ToString(CultureInfo.InvariantCulture).PadLeft(Scale + 1, '0');
            if (Scale > 0) digits = digits.Insert(digits.Length - Scale, ".").TrimEnd('0').TrimEnd('.');
            return (Coefficient.Sign < 0 ? "-" : "") + digits;
        }
    }
}
