/*
 * Immutable records hold an imported spreadsheet from the file down to each cell, along with
 * guessed column meanings and the column-to-field bindings a user confirms.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace AllaVia.Importing;

/// <summary>
/// Only Column and Text are required, and the other cell details default to null when absent.
/// </summary>
public sealed record SheetCell(
    int Column,
    string Text,
    double? Number = null,
    string? Fill = null,
    string? Comment = null,
    string? Hyperlink = null,
    string? Formula = null
);

public sealed record SheetRow(
    int Number,
    IReadOnlyList<SheetCell> Cells
)
{
    public bool ConditionalFormatting { get; init; }
}

/// <summary>
/// SuggestedHeader must always be given, while HeaderDetected defaults to false unless set.
/// </summary>
public sealed record SpreadsheetSheet(
    string Name,
    bool Date1904,
    IReadOnlyList<SheetRow> Rows,
    int SuggestedHeader,
    bool HeaderDetected = false
);

public sealed record SpreadsheetSource(
    string Path,
    string Filename,
    string Sha256,
    IReadOnlyList<SpreadsheetSheet> Sheets
);

public sealed record SpreadsheetColumn(
    int Column,
    string Header,
    string Field,
    double Confidence
);

public sealed record SpreadsheetBinding(
    int Column,
    string Field,
    bool Confirmed
);
