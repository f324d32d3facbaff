using System;
using System.Diagnostics.CodeAnalysis;

namespace AllaVia.Store
{
    /// <summary>
    /// Outcome of evaluating a Gage reading against its assigned Limit.
    ///
    /// Once stored, this row is immutable. The <see cref="AsFound"/>, <see cref="AsLeft"/>,
    /// and <see cref="Explanation"/> values serialise the values
    /// <c>ReadingLimitEvaluator.Evaluate</c> computed at the time of
    /// the call.
    /// </summary>
    [StoreIntroducedIn(12)]
    [StoreTable("reading_limit_evaluation")]
    public sealed record ReadingLimitEvaluation : RegisterRow
    {
        /// <summary>Foreign key into <see cref="Reading"/> by RevisionId.</summary>
        [StoreReference(typeof(Reading), "revision_id")]
        public required string ReadingRevisionId { get; init; }

        /// <summary>
        /// Repeat index of the reading. Null when the caller only
        /// evaluated the worst-case; an explicit value identifies a
        /// specific reading during repeat recording.
        /// </summary>
        public int? RepeatNumber { get; init; }

        /// <summary>
        /// Version of the limit-evaluation rules in effect when this
        /// row was written.
        /// </summary>
        public required string RuleVersion { get; init; }

        /// <summary>
        /// Decimal serialisation of the lower limit, if any.
        /// </summary>
        public string? LowerLimit { get; init; }

        /// <summary>
        /// Decimal serialisation of the upper limit, if any.
        /// </summary>
        public string? UpperLimit { get; init; }

        /// <summary>One of "pass", "fail", "not-numeric".</summary>
        public required string AsFound { get; init; }

        /// <summary>One of "pass", "fail", "not-numeric".</summary>
        public required string AsLeft { get; init; }

        /// <summary>
        /// One of "pass", "fail-below", "fail-above", "not-numeric", or
        /// "no-limits".
        /// </summary>
        public required string Explanation { get; init; }
    }
}
