/*
 * Carries the fields for writing a revision of a controlled procedure, and returns its
 * identifiers, with Created reporting whether the write made a new entity.
 */
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed record ProcedureRecordInput
{
    public Guid RequestId { get; init; }
    public string? EntityId { get; init; }
    public string? ExpectedRevisionId { get; init; }
    public required string ProcedureIdentity { get; init; }
    public required string RevisionCode { get; init; }
    public required string Title { get; init; }
    public required string Text { get; init; }
    /// <summary>
    /// Content is plain text unless the caller sets both of these properties.
    /// </summary>
    public string MediaType { get; init; } = "text/plain";
    public string ContentKind { get; init; } = "text";
    public DateOnly? EffectiveDate { get; init; }
    public DateOnly? RetiredDate { get; init; }
}
public sealed record ProcedureWriteResult(string EntityId, string RevisionId, bool Created);
