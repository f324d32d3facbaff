using System.Collections.Generic;

namespace AllaVia.Store;

/// <summary>
/// Record equality compares Rows by list reference, not element by element.
/// </summary>
public sealed record GageRegisterView(
    IReadOnlyList<GageRegisterRow> Rows,
    int LiveCount,
    int ArchiveCount);
