/*
 * The explicit before/after (as found / as left) observation of an attribute reading, or of one
 * of its repeats when RepeatNumber is set. The table comes at schema version 13.
 */
namespace AllaVia.Store;

[StoreTable("reading_attribute_pair")]
[StoreIntroducedIn(13)]
public sealed record ReadingAttributePair : RegisterRow
{
    [StoreReference(typeof(Reading), "revision_id")]
    public required string ReadingRevisionId { get; init; }

    public int? RepeatNumber { get; init; }
    public string? AsFound { get; init; }
    public string? AsLeft { get; init; }

    internal AttributeReadingInput ToInput() => new(AsFound, AsLeft);
}
