namespace AllaVia.Store;

/// <summary>
///     A test point carried by a template revision.
/// </summary>
/// <remarks>
///     <para>
///         Records that predate the kind are not reclassified, for the same reason
///         <c>general_test_requirement</c> gained its marker at a version boundary:
///         history is not rewritten. Only a point added on or after
///         <see cref="TestPoint.KindRecordedFromRowVersion" /> names a kind, and the reader reports a
///         missing one rather than reading it as numeric.
///     </para>
/// </remarks>
[StoreTable("test_point_revision")]
public sealed record TestPointRevision : RegisterRow
{
    /// <summary>The template revision this test point belongs to.</summary>
    [StoreReference(typeof(TemplateRevision), "revision_id")]
    public required string TemplateRevisionId { get; init; }

    /// <summary>Display order</summary>
    public int DisplayOrder { get; init; }

    /// <summary>Name</summary>
    public required string Name { get; init; }

    /// <summary>Kind</summary>
    [StoreAsInteger]
    public TestPointKind Kind { get; init; }

    /// <summary>Unit</summary>
    public string? Unit { get; init; }

    /// <summary>Decimal precision</summary>
    public int? DecimalPrecision { get; init; }

    /// <summary>Nominal</summary>
    public decimal? Nominal { get; init; }

    /// <summary>Minimum</summary>
    public decimal? Minimum { get; init; }

    /// <summary>Maximum</summary>
    public decimal? Maximum { get; init; }

    /// <summary>Lower tolerance</summary>
    public decimal? LowerTolerance { get; init; }

    /// <summary>Upper tolerance</summary>
    public decimal? UpperTolerance { get; init; }

    /// <summary>Tolerance kind</summary>
    [StoreAsInteger]
    public ToleranceKind ToleranceKind { get; init; }

    /// <summary>
    ///     Whatever the template could carry for this point, retained beside it rather
    ///     than discarded.
    /// </summary>
    public string? Comments { get; init; }
    /// <summary>
    ///     Present only when <see cref="Kind" /> is <see cref="TestPointKind.Formula" />; absent
    ///     otherwise, so a value reads as what it is rather than as a tolerance.
    /// </summary>
    public string? FormulaText { get; init; }
}
