namespace AllaVia.Store;

/// <summary>Evidence from one repeated measurement.</summary>
[StoreTable("reading_repeat")]
public sealed record ReadingRepeat : RegisterRow
{
    /// <summary>Start-logged reading revision receiving the repeat.</summary>
    [StoreReference(typeof(Reading), "revision_id")]
    public required string ReadingRevisionId { get; init; }

    /// <summary>Original one-based repeat number captured at Start.</summary>
    public int RepeatNumber { get; init; }

    /// <summary>As-found value.</summary>
    public decimal? AsFoundValue { get; init; }

    /// <summary>As-left value.</summary>
    public decimal? AsLeftValue { get; init; }

    /// <summary>Attribute result.</summary>
    public string? AttributeResult { get; init; }
}
