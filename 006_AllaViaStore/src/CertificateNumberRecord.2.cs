using System;

namespace AllaVia.Store;

/// <summary>
/// Certificate numbers are unique across the whole table, not per shop revision, so one number can
/// appear in only one row.
/// </summary>
[StoreTable(
    "certificate_number_record",
    UniqueColumns = ["certificate_number"])]
public sealed record CertificateNumberRecord : RegisterRow
{
    [StoreReference(typeof(ShopRevision), "revision_id")]
    public required string ShopRevisionId { get; init; }

    public required string CertificateNumber { get; init; }

    public required string State { get; init; }

    [StoreReference(typeof(CalibrationRevision), "revision_id")]
    public string? CalibrationRevisionId { get; init; }

    public string? VoidReason { get; init; }

    public DateTimeOffset RecordedAtUtc { get; init; }
}
