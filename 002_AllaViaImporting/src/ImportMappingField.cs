/*
 * Immutable records naming an import mapping area and its labelled fields.
 */
namespace AllaVia.Importing;

public sealed record ImportMappingField(string Key, string Label);
public sealed record ImportMappingArea(string Key, string Label, string Note, IReadOnlyList<ImportMappingField> Fields);
