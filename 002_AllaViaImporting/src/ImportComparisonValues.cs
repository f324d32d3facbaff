namespace AllaVia.Importing;

/// <summary>One cell as shown in a comparison: its kind, its text (cut to 500 characters) and whether it was cut.</summary>
public sealed record ImportComparedValue(string Kind, string? Text, bool Truncated);

/// <summary>One differing source field of a row; MappedField is the profile field bound to it, if any.</summary>
public sealed record ImportFieldDifference(string Field, string? MappedField, ImportComparedValue Left, ImportComparedValue Right);

/// <summary>Row totals of one area across the two copies.</summary>
public sealed record ImportAreaDifference(string Area, int LeftRows, int RightRows, int Unchanged, int Changed,
    int OnlyLeft, int OnlyRight);
