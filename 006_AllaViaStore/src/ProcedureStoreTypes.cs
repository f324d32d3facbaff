using System;

namespace AllaVia.Store;

public sealed record ProcedureRecordInput
{
    public Guid RequestId { get; init; }
    public string? EntityId { get; init; }
    public string? ExpectedRevisionId { get; init; }
    /// <summary>
    /// Every object initializer must set the required members, or construction fails to compile.
    /// </summary>
    public required string ProcedureIdentity { get; init; }
    public required string RevisionCode { get; init; }
    public required string Title { get; init; }
    public required string Text { get; init; }
    /// <summary>
    /// These defaults hold whenever an initializer leaves them out.
    /// </summary>
    public string MediaType { get; init; } = "text/plain";
    public string ContentKind { get; init; } = "text";
    public DateOnly? EffectiveDate { get; init; }
    public DateOnly? RetiredDate { get; init; }
}

public sealed record ProcedureWriteResult(string EntityId, string RevisionId, bool Created);

public sealed record ProcedureDocumentInput(string Filename, string MediaType, byte[] Bytes);
