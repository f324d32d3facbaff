/*
 * Holds the wizard's answers as immutable records. SpreadsheetProfile uses init-only properties
 * whose initializers supply a value whenever a field is left out, whether by an object initializer
 * or by deserialization that skips an absent property, so an older saved profile still loads with
 * usable defaults. The positional records hold review detail: a choice tied to a source row
 * number, a found certificate with its path, SHA-256 text and approval need, one applied
 * normalization with its before and after text, and a flag naming a field. Changing any of them
 * means building a copy, for example with a with-expression.
 */
namespace AllaVia.Importing;

using System;
using System.Collections.Generic;
using AllaVia.Store;

/// <summary>Separate schema version so it does not touch the Store envelope format.</summary>
public sealed record SpreadsheetProfile {
    /// <summary>
    /// Set only at construction, so a profile built or loaded without a Version reads as 1. Nothing
    /// in this record compares it with any other value.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>
    /// The sheet's name as it appeared during the wizard, fingerprinted. Tolerated
    /// to be absent (defaults to "") so a profile written before this field existed
    /// still loads; <see cref="SpreadsheetImport.ApplyProfile"/> only holds the name
    /// to its own standard if a value is actually present.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Like Name, this defaults to the empty string, so a profile without a sheet loads as empty
    /// text rather than null, and callers can use string methods on it without a null check.
    /// </summary>
    public string Sheet { get; init; } = "";

    /// <summary>
    /// The wizard's own judgment of its detected header rows (spec: row-role classifier).
    /// Tolerated to be absent, defaulting to row 1 alone, for a header row the
    /// wizard never read — a profile made before this range existed, for one.
    /// </summary>
    public int HeaderStart { get; init; } = 1;
    /// <summary>
    /// With both defaults the header range is row 1 to row 1. This record does not check any
    /// ordering between HeaderStart, HeaderEnd and DataEnd, so whoever sets them has to keep them
    /// consistent.
    /// </summary>
    public int HeaderEnd { get; init; } = 1;
    /// <summary>
    /// Where the data ends, on the same 1-based numbering as <see cref="HeaderStart"/>.
    /// <c>null</c> means the data runs to the last row — the wizard's own answer for a
    /// report whose data reached the end of the sheet. An absent field, like every
    /// other optional one here, also reads as <c>null</c>.
    /// </summary>
    public int? DataEnd { get; init; }

    /// <summary>
    /// How a sheet's ambiguous dates are read — <c>dmy</c>, <c>mdy</c>, or <c>ask</c>
    /// (spec: <i>Early import wizard</i>, ambiguous date screen). <c>ask</c> is the
    /// nothing-yet-confirmed default. Tolerated to be absent, so a profile written before
    /// this field existed defaults to <c>ask</c> and the wizard simply asks again.
    /// </summary>
    public string DateOrder { get; init; } = SpreadsheetImport.DateOrderAsk;

    /// <summary>
    /// The interval unit a bare, unit-less interval cell means on this sheet (spec: <i>Early
    /// import wizard</i>). <see cref="SpreadsheetImport.WeeksIntervalUnit"/> is the shipped
    /// default — every fixture workbook's "Every" column means weeks. Tolerated to be absent
    /// (defaults to weeks), and a value this build does not know reads as the default too:
    /// the wizard only ever writes one it proposed and a person accepted.
    /// </summary>
    public string BareIntervalUnit { get; init; } = SpreadsheetImport.WeeksIntervalUnit;

    /// <summary>
    /// The status a recognized row the file carries no usable status for is given — the
    /// wizard's own answer to the missing-status screen. <c>None</c> means the screen was
    /// never answered, so the import halts rather than decide for anyone; like every other
    /// optional field here, a value this build does not know reads as that same default too.
    /// </summary>
    public string DefaultStatus { get; init; } = SpreadsheetImport.DefaultStatusNone;

    /// <summary>
    /// What an unclassifiable recipient name is presumed to mean (spec: <i>spreadsheet
    /// recipient-kind classification</i>) — <c>person</c>, <c>group</c>, or <c>ask</c>.
    /// <c>person</c> is the shipped default, matching
    /// the one app-wide behavior every fixture workbook's plain names want.
    /// <c>ask</c> means the wizard's recipient-kind review was never answered, so the
    /// import halts rather than guess — why a caller constructing a profile directly,
    /// the way a test does not go through the wizard, still gets the behavior every test was
    /// written against. Tolerated to be absent (defaulting to
    /// <c>person</c>); a value this build does not
    /// know reads as the default too, like <see cref="DefaultStatus"/>'s.
    /// </summary>
    public string OwnerKind { get; init; } = "person";

    /// <summary>
    /// Whether the person who ran the wizard confirmed the detected header rows and the
    /// profile is safe to store (spec: <i>confirm header rows and reread all rows</i> — a
    /// profile is stored only after that answer is yes, and only then is the scan marked
    /// complete). Nothing gates an import on this: an edited retention mapping has always
    /// ridden on a profile the wizard had already answered once, and refusing it now would
    /// strand a saved edit behind a second, pointless confirmation. It is truthful metadata
    /// — a profile written before this field existed reads as confirmed, like every other
    /// optional field here.
    /// </summary>
    public bool HeaderConfirmed { get; init; } = true;

    /// <summary>
    /// Defaults to the shared empty array, so a profile with no bindings enumerates as empty.
    /// Record equality compares this list, Colors and Headers by reference, so two profiles loaded
    /// separately with the same contents are not equal under ==.
    /// </summary>
    public IReadOnlyList<SpreadsheetBinding> Bindings { get; init; } = Array.Empty<SpreadsheetBinding>();

    /// <summary>Imported-id → display name; names are fingerprinted so a bare GUID never ships.</summary>
    public IReadOnlyDictionary<string, string> Colors { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// The header-row labels the wizard read, left to right — what
    /// <see cref="SpreadsheetImport.ParseRow"/> matches a data row against (spec:
    /// <i>column identity and drift detection</i>). Tolerated to be absent, defaulting to
    /// none: such a profile never approved a header, so no import will run against it anyway.
    /// </summary>
    public IReadOnlyList<string> Headers { get; init; } = Array.Empty<string>();
}

/// <summary>Reviewed recipient/schedule/selection answers keyed by source row number.</summary>
public sealed record SpreadsheetRowChoice(
    int Row,
    string Action,
    IReadOnlyDictionary<string, string>? Values = null,
    IReadOnlyList<string>? ApprovedCertificatePaths = null);

/// <summary>Candidate certificate discovered under an imported workbook or matched to one row.</summary>
public sealed record SpreadsheetCertificate(
    string Reference,
    string Path,
    string Sha256,
    bool RequiresApproval,
    string Message);

/// <summary>One normalization the parser applied (date, interval cell, etc).</summary>
public sealed record SpreadsheetChange(string Field, string Source, string Result, string Reason);

/// <summary>
/// Carries only a field name and a message, with no source or result text, unlike
/// SpreadsheetChange. Like the other positional records, its values are set through the constructor
/// and changed only by making a copy.
/// </summary>
public sealed record SpreadsheetFlag(string Field, string Message);
