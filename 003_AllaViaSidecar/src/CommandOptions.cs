/*
 * Defines the due-work board's row record and its per-bucket count record, which carries hours and
 * cost estimates.
 */
using AllaVia.Due;
using AllaVia.Importing;
using AllaVia.Store;

namespace AllaVia.Sidecar;

sealed record BoardRowDto(Guid GageUuid, string HumanId, string Description, string DueDate, string Assignment, string Status, bool HasOpenDraft, string Bucket, int? GracePeriodDays = null);
sealed record BoardCountDto(string Bucket, int Count, WorkloadEstimate Hours, WorkloadEstimate Cost);
