/*
 * Checks a calibration reading and its repeats against limits taken from a frozen plan point.
 * Limits works out a lower and upper bound, or a message that blocks comparison. Evaluate then
 * sorts each as-found and as-left value into a status. Exact holds a BigInteger coefficient and a
 * decimal scale, so sums, products and comparisons keep every digit.
 */
using System.Numerics;
using System.Globalization;

namespace AllaVia.Store;

/// <summary>Comparison only; limit by exact decimal digits without physical unit conversion or rounding.</summary>
public sealed record ReadingLimitResult(int? RepeatNumber, string? LowerLimit,
                                         string? UpperLimit, string AsFound, string AsLeft, string Explanation);
public sealed record ReadingLimitPreview(int ReadingIndex, string PointName,
                                         IReadOnlyList<ReadingLimitResult> Results);

public static class CalibrationLimitEvaluator
{
    public const string RuleVersion = "numeric-limits-v2";

    /// <summary>
    /// Value is Coefficient divided by 10^Scale, so (15, 1) stands for 1.5; equal values may differ
    /// in scale.
    /// </summary>
    private readonly record struct Exact(BigInteger Coefficient, int Scale) : IComparable<Exact>
    {
        public static Exact From(decimal value)
        {
            // GetBits returns the 96-bit integer in the first three ints; the fourth holds the
            // sign in bit 31 and the scale in bits 16 to 23.
            var bits = decimal.GetBits(value);
            BigInteger magnitude = (((BigInteger)(uint)bits[2]) << 64) |
                (((BigInteger)(uint)bits[1]) << 32) | (uint)bits[0];
            return new Exact((bits[3] & int.MinValue) == 0 ? magnitude : -magnitude, (bits[3] >> 16) & 0x7F);
        }

        /// <summary>
        /// Callers only pass a scale at least as large as Scale, so the power is never negative;
        /// (15, 1).At(3) gives 1500.
        /// </summary>
        BigInteger At(int scale) => Coefficient * BigInteger.Pow(10, scale - Scale);
        /// <summary>
        /// Aligning scales first makes 1.5 (15, 1) and 1.50 (150, 2) compare as equal.
        /// </summary>
        public int CompareTo(Exact other) { var s = Math.Max(Scale, other.Scale); return At(s).CompareTo(other.At(s)); }
        public static Exact operator +(Exact a, Exact b) { var s = Math.Max(a.Scale, b.Scale); return new Exact(a.At(s) + b.At(s), s); }
        public static Exact operator -(Exact a, Exact b) => a + new Exact(-b.Coefficient, b.Scale);
        public static Exact operator *(Exact a, Exact b) => new(a.Coefficient * b.Coefficient, a.Scale + b.Scale);
        public Exact Abs() => new(BigInteger.Abs(Coefficient), Scale);
        /// <summary>
        /// Divides by 100 by moving the decimal point two places: (1000, 0) becomes 10.00.
        /// </summary>
        public Exact Percent() => new(Coefficient, Scale + 2);

        public override string ToString()
        {
            // Padding to Scale + 1 digits keeps a leading zero, so (5, 3) prints as 0.005.
            var digits = BigInteger.Abs(Coefficient).ToString(CultureInfo.InvariantCulture).PadLeft(Scale + 1, '0');
            if (Scale > 0) digits = digits.Insert(digits.Length - Scale, ".");
            return (Coefficient.Sign < 0 ? "-" : "") + digits;
        }
    }

    public static IReadOnlyList<ReadingLimitResult> Evaluate(CalibrationPlanPointFreeze point, CalibrationReadingInput reading)
    {
        // Limits are worked out once and shared by the main reading and every repeat.
        var (lower, upper, problem) = Limits(point, reading.Unit);
        ReadingLimitResult One(int? repeat, decimal? found, decimal? left) => new(repeat,
            lower?.ToString(), upper?.ToString(), Result(found), Result(left),
            problem ?? "Inclusive comparison with the frozen limits; no rounding, unit conversion or uncertainty guard band. The final calibration decision is separate.");

        string Result(decimal? value)
        {
            // While any problem is set, the entered values are not compared at all.
            if (problem is not null) return point.Kind == TestPointKind.Attribute ? "Manual check" : "Needs review";
            if (lower is null && upper is null) return "No limits";
            if (value is null) return "Not entered";
            var v = Exact.From(value.Value);
            // Bounds are inclusive: a reading equal to a limit counts as within.
            if (lower is { } lo && v.CompareTo(lo) < 0) return "Outside limits";
            if (upper is { } hi && v.CompareTo(hi) > 0) return "Outside limits";
            return "Within limits";
        }

        // The main reading comes first with no repeat number, then one result per repeat in order;
        // null Repeats gives a single result.
        return new[] { One(null, reading.AsFoundValue, reading.AsLeftValue) }
            .Concat((reading.Repeats ?? Array.Empty<CalibrationRepeatInput>()).Select(r =>
                One(r.RepeatNumber, r.AsFoundValue, r.AsLeftValue)))
            .ToArray();
    }

    private static (Exact? Lower, Exact? Upper, string? Error) Limits(
        CalibrationPlanPointFreeze point, string? readingUnit)
    {
        if (point.Kind == TestPointKind.Attribute)
            return (null, null, "Attribute checks retain the operator's recorded result; text is not guessed to mean Pass or Fail.");
        // IsDefined refuses ToleranceKind values outside the declared members.
        if (point.Kind != TestPointKind.Variable || !Enum.IsDefined(point.ToleranceKind))
            return (null, null, "This point's result or tolerance type needs review.");
        if (!string.IsNullOrWhiteSpace(point.FormulaText))
            return (null, null, "This point contains a formula. Its meaning must be resolved before an automatic comparison; the original formula and readings are retained.");

        Exact? lower = point.Minimum is { } m ? Exact.From(m) : null, upper = point.Maximum is { } M ? Exact.From(M) : null;
        // A point with no limits, no tolerances and no units at all is not a problem; it simply
        // has no limits.
        if ((point.Minimum is null && point.Maximum is null && point.LowerTolerance is null &&
             point.UpperTolerance is null) && string.IsNullOrWhiteSpace(point.Unit) &&
            string.IsNullOrWhiteSpace(readingUnit))
            return (null, null, null);
        if (string.IsNullOrWhiteSpace(point.Unit) || string.IsNullOrWhiteSpace(readingUnit))
            return (null, null, "Enter a unit for both the reading and the measurement point before checking limits. No unit conversion has been assumed.");
        // Units are compared after trimming, ordinal and case-sensitive, so "mm" and "MM" differ.
        if (!StringComparer.Ordinal.Equals(point.Unit.Trim(), readingUnit.Trim()))
            return (null, null, "The reading unit and frozen point unit differ. No unit conversion has been assumed.");
        // A missing tolerance makes the lifted comparison false, so only a negative entered value
        // is refused.
        if (point.LowerTolerance < 0 || point.UpperTolerance < 0)
            return (null, null, "Enter lower and upper tolerances as nonnegative magnitudes.");
        if (point.LowerTolerance is not null || point.UpperTolerance is not null)
        {
            if (point.Nominal is not { } nominalValue)
                return (null, null, "A nominal value is needed to interpret the recorded tolerances.");
            var nominal = Exact.From(nominalValue);
            // Percent uses the nominal's magnitude: nominal 200 and 5 percent give 1000 scaled to
            // 10.00, so the lower limit is 190.00.
            Exact Offset(decimal tolerance) => point.ToleranceKind == ToleranceKind.Percent ? (nominal.Abs() * Exact.From(tolerance)).Percent() : Exact.From(tolerance);
            if (point.LowerTolerance is { } lt)
            {
                var calculated = nominal - Offset(lt);
                // An explicit minimum must equal the derived one exactly, though its scale may
                // differ: 190 agrees with 190.00.
                if (lower is { } existing && existing.CompareTo(calculated) != 0)
                    return (null, null, "The minimum conflicts with nominal minus lower tolerance. Review the plan instead of silently choosing a limit.");
                // After the check above, any value already present equals the calculated one, so
                // keeping it changes nothing.
                lower ??= calculated;
            }
            if (point.UpperTolerance is { } ut)
            {
                var calculated = nominal + Offset(ut);
                if (upper is { } existing && existing.CompareTo(calculated) != 0)
                    return (null, null, "The maximum conflicts with nominal plus upper tolerance. Review the plan instead of silently choosing a limit.");
                upper ??= calculated;
            }
        }
        // Runs after derivation, so it covers explicit, derived and mixed bounds.
        if (lower is { } lo && upper is { } hi && lo.CompareTo(hi) > 0)
            return (null, null, "The minimum exceeds the maximum. Review the frozen plan.");
        return (lower, upper, null);
    }
}
