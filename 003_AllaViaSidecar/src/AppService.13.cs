/*
 * Immutable records pair advice text with the sources it cites.
 */
namespace AllaVia.Sidecar;

internal sealed record AiAdviceSource(string Id, string Title, string Url, string Summary);
/// <summary>
/// Record equality compares Sources by array reference, not contents.
/// </summary>
internal sealed record AiAdviceAnswer(string Text, AiAdviceSource[] Sources);
