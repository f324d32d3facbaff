using System.Collections.Generic;

namespace AllaVia.Sidecar;

// One label/value pair.
sealed record ViewerField(string Label, string Value);

// A titled group of fields.
sealed record ViewerSection(string Title, IReadOnlyList<ViewerField> Fields);

// A row's id plus its display cells.
sealed record ViewerRow(string Id, IReadOnlyList<string> Cells);

// A record's outgoing link.
sealed record ViewerLink(string Label, string Kind, string Id);

// One document with its size, hash and certificate details.
sealed record ViewerDocument(string Kind, string Id, string Parent, string Filename, string MimeType,
    long Length, string Sha256, bool Missing = false, string? CertificateNotice = null,
    string? DispositionVersion = null, bool HistoricalCertificate = false);
