using System.Collections.Generic;

namespace AllaVia.Sidecar;

/// <summary>
/// Everything the detail inspector shows for ONE item: its title, its sections, its cross-item
/// links, and its documents.
/// </summary>
internal sealed record ViewerDetail(
    string Title,
    IReadOnlyList<ViewerSection> Sections,
    IReadOnlyList<ViewerLink> Links,
    IReadOnlyList<ViewerDocument> Documents);
