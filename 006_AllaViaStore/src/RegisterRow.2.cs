using System;

namespace AllaVia.Store;

/// <summary>
/// Associates a review-result point inside a supported procedure revision
/// with a standard gage that must be freshly in tolerance.
/// </summary>
[StoreTable("test_point_required_standard")]
public sealed record TestPointRequiredStandard : RegisterRow
{
    /// <summary>Supported procedure revision owning the result point.</summary>
    [StoreReference(typeof(TestPointRevision), "revision_id")]
    public required string TestPointRevisionId { get; init; }

    /// <summary>Standard gage that must be freshly in tolerance.</summary>
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid StandardGageUuid { get; init; }

    /// <summary>Freeform requirement note for contextual wording.</summary>
    public string? RequirementNote { get; init; }
}

/// <summary>
/// Variable-length register row for a single procedure revision. The frozen
/// content digest identifies the bytes a user reviewed by hand; bindings and
/// the required-standard register follow routine procedure edits through
/// later rows.
/// </summary>
[StoreTable("procedure_revision")]
public sealed record ProcedureRevision : RegisterRow
{
    /// <summary>Stable procedure identity (assigned at procedure add).</summary>
    public required string ProcedureIdentity { get; init; }

    /// <summary>Human-readable revision code shown in displays and logs.</summary>
    public required string RevisionCode { get; init; }

    /// <summary>Procedure title at this revision.</summary>
    public required string Title { get; init; }

    /// <summary>
    /// Date this procedure revision becomes effective. May be null when
    /// the procedure is recorded without an effective date.
    /// </summary>
    public DateOnly? EffectiveDate { get; init; }

    /// <summary>
    /// Date this procedure revision was retired. May be null while the
    /// procedure revision is current.
    /// </summary>
    public DateOnly? RetiredDate { get; init; }

    /// <summary>MIME type of the frozen procedure content.</summary>
    public required string MediaType { get; init; }

    /// <summary>
    /// SHA-256 digest of the frozen procedure content.
    /// </summary>
    [StoreReference(typeof(AttachmentContent), "content_sha256")]
    public required string FrozenContentSha256 { get; init; }
}

/// <summary>
/// Variable-length register row that relates a gage declaration revision
/// to a procedure revision, optionally with a freeform Purpose note for
/// the specific link (e.g. "ultrasonic thickness check").
/// </summary>
[StoreTable("gage_procedure_link")]
public sealed record GageProcedureLink : RegisterRow
{
    /// <summary>Gage declaration revision the link attaches to.</summary>
    [StoreReference(typeof(GageRevision), "revision_id")]
    public required string GageRevisionId { get; init; }

    /// <summary>Procedure revision the gage links to.</summary>
    [StoreReference(typeof(ProcedureRevision), "revision_id")]
    public required string ProcedureRevisionId { get; init; }

    /// <summary>Freeform purpose note for the link.</summary>
    public string? Purpose { get; init; }
}
