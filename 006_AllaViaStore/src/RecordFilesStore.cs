using System;
using System.Collections.Generic;

namespace AllaVia.Store;

/// <summary>
/// Record equality compares Bytes by array reference, so equal contents in distinct arrays are
/// unequal.
/// </summary>
public sealed record RecordFileInput(Guid Id, string Filename, string MimeType, byte[] Bytes);
public sealed record RecordFileRename(string LinkId, string Filename);

/// <summary>One parent's attachment changes — adds plus removes — riding one revision.</summary>
public sealed record RecordFileChanges(
    string ExpectedVersion,
    IReadOnlyList<RecordFileInput> Add,
    IReadOnlyList<string> Remove,
    IReadOnlyList<RecordFileRename>? Rename = null);
