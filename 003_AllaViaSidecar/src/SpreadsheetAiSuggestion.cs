/*
 * Value-equal record pairing a column index with a field name and a confidence.
 */
namespace AllaVia.Sidecar;

internal sealed record SpreadsheetAiSuggestion(int Column, string Field, double Confidence);
