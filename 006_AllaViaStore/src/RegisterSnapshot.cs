using System;
using System.Collections.Generic;

namespace AllaVia.Store;

/// <summary>
/// Sealed record with init-only lists, so a snapshot can only be changed by building a new one. A
/// `with` expression copies the list references, not the lists, so the new snapshot shares every
/// list it does not replace.
/// </summary>
public sealed record RegisterSnapshot
{
    /// <summary>
    /// Array.Empty&lt;T&gt;() hands back one shared zero-length array per element type, so a fresh
    /// snapshot allocates nothing for its unused lists. Any list left out of an object initializer
    /// stays empty rather than null, and readers can enumerate without checking. That default does
    /// not stop a caller from setting null explicitly.
    /// </summary>
    public IReadOnlyList<SavedTermChange> SavedTermChanges { get; init; } = Array.Empty<SavedTermChange>();
    public IReadOnlyList<ReminderSenderRevision> ReminderSenders { get; init; } = Array.Empty<ReminderSenderRevision>();
    public IReadOnlyList<AccessAccountRevision> AccessAccounts { get; init; } = Array.Empty<AccessAccountRevision>();
    public IReadOnlyList<AccessPolicyRevision> AccessPolicies { get; init; } = Array.Empty<AccessPolicyRevision>();
    public IReadOnlyList<AccessPasswordRules> AccessPasswordRules { get; init; } = Array.Empty<AccessPasswordRules>();
    public IReadOnlyList<AccessAccountAuthority> AccessAccountAuthorities { get; init; } = Array.Empty<AccessAccountAuthority>();
    public IReadOnlyList<AccessBusinessRules> AccessBusinessRules { get; init; } = Array.Empty<AccessBusinessRules>();
    public IReadOnlyList<AccessAttempt> AccessAttempts { get; init; } = Array.Empty<AccessAttempt>();
    public IReadOnlyList<ManagerApprovalRequest> ManagerApprovalRequests { get; init; } = Array.Empty<ManagerApprovalRequest>();
    public IReadOnlyList<ManagerApprovalDecision> ManagerApprovalDecisions { get; init; } = Array.Empty<ManagerApprovalDecision>();
    public IReadOnlyList<ShopRevision> Shops { get; init; } = Array.Empty<ShopRevision>();
    public IReadOnlyList<NumberSequenceRevision> NumberSequences { get; init; } = Array.Empty<NumberSequenceRevision>();
    public IReadOnlyList<CertificateNumberRecord> CertificateNumbers { get; init; } = Array.Empty<CertificateNumberRecord>();
    public IReadOnlyList<IssuedCalibrationCertificate> IssuedCertificates { get; init; } = Array.Empty<IssuedCalibrationCertificate>();
    public IReadOnlyList<CertificateDisposition> CertificateDispositions { get; init; } = Array.Empty<CertificateDisposition>();
    public IReadOnlyList<SkipCalendarRevision> SkipCalendars { get; init; } = Array.Empty<SkipCalendarRevision>();
    public IReadOnlyList<SkipCalendarDate> SkipCalendarDates { get; init; } = Array.Empty<SkipCalendarDate>();
    public IReadOnlyList<PickListRevision> PickLists { get; init; } = Array.Empty<PickListRevision>();
    public IReadOnlyList<PickListItemRevision> PickListItems { get; init; } = Array.Empty<PickListItemRevision>();
    public IReadOnlyList<PersonRevision> People { get; init; } = Array.Empty<PersonRevision>();
    public IReadOnlyList<OrganizationRevision> Organizations { get; init; } = Array.Empty<OrganizationRevision>();
    public IReadOnlyList<PlaceRevision> Places { get; init; } = Array.Empty<PlaceRevision>();
    public IReadOnlyList<StatusDefinitionRevision> StatusDefinitions { get; init; } = Array.Empty<StatusDefinitionRevision>();
    public IReadOnlyList<GageRevision> Gages { get; init; } = Array.Empty<GageRevision>();
    public IReadOnlyList<GageDetailRevision> GageDetails { get; init; } = Array.Empty<GageDetailRevision>();
    public IReadOnlyList<GageHumanIdAlias> GageHumanIdAliases { get; init; } = Array.Empty<GageHumanIdAlias>();
    public IReadOnlyList<StatusEvent> StatusEvents { get; init; } = Array.Empty<StatusEvent>();
    public IReadOnlyList<AssignmentEvent> AssignmentEvents { get; init; } = Array.Empty<AssignmentEvent>();
    public IReadOnlyList<CustodyEvent> CustodyEvents { get; init; } = Array.Empty<CustodyEvent>();
    public IReadOnlyList<CustodyObservation> CustodyObservations { get; init; } = Array.Empty<CustodyObservation>();
    public IReadOnlyList<CustodyTransaction> CustodyTransactions { get; init; } = Array.Empty<CustodyTransaction>();
    public IReadOnlyList<UsageRevision> UsageRevisions { get; init; } = Array.Empty<UsageRevision>();
    public IReadOnlyList<ScheduleRevision> Schedules { get; init; } = Array.Empty<ScheduleRevision>();
    public IReadOnlyList<IntervalDeterminationRevision> IntervalDeterminations { get; init; } = Array.Empty<IntervalDeterminationRevision>();
    public IReadOnlyList<PostedDueDate> PostedDueDates { get; init; } = Array.Empty<PostedDueDate>();
    public IReadOnlyList<TemplateRevision> Templates { get; init; } = Array.Empty<TemplateRevision>();
    public IReadOnlyList<ShopTemplateRevision> ShopTemplates { get; init; } = Array.Empty<ShopTemplateRevision>();
    public IReadOnlyList<TestPointRevision> TestPoints { get; init; } = Array.Empty<TestPointRevision>();
    public IReadOnlyList<TestPointRequiredStandard> TestPointRequiredStandards { get; init; } = Array.Empty<TestPointRequiredStandard>();
    public IReadOnlyList<ProcedureRevision> Procedures { get; init; } = Array.Empty<ProcedureRevision>();
    public IReadOnlyList<GageProcedureLink> GageProcedureLinks { get; init; } = Array.Empty<GageProcedureLink>();
    public IReadOnlyList<CalibrationRevision> Calibrations { get; init; } = Array.Empty<CalibrationRevision>();
    public IReadOnlyList<CalibrationDetailRevision> CalibrationDetails { get; init; } = Array.Empty<CalibrationDetailRevision>();
    public IReadOnlyList<CalibrationWorkflowRevision> CalibrationWorkflows { get; init; } = Array.Empty<CalibrationWorkflowRevision>();
    public IReadOnlyList<CalibrationDateCorrection> CalibrationDateCorrections { get; init; } = Array.Empty<CalibrationDateCorrection>();
    public IReadOnlyList<VerificationCheckRelease> VerificationCheckReleases { get; init; } = Array.Empty<VerificationCheckRelease>();
    public IReadOnlyList<AffectedWorkReviewRevision> AffectedWorkReviews { get; init; } = Array.Empty<AffectedWorkReviewRevision>();
    public IReadOnlyList<CalibrationPlanPointFreeze> CalibrationPlanPoints { get; init; } = Array.Empty<CalibrationPlanPointFreeze>();
    public IReadOnlyList<CalibrationPlanRequiredStandardFreeze> CalibrationPlanRequiredStandards { get; init; } = Array.Empty<CalibrationPlanRequiredStandardFreeze>();
    public IReadOnlyList<CalibrationProcedureFreeze> CalibrationProcedures { get; init; } = Array.Empty<CalibrationProcedureFreeze>();
    public IReadOnlyList<Reading> Readings { get; init; } = Array.Empty<Reading>();
    public IReadOnlyList<ReadingRepeat> ReadingRepeats { get; init; } = Array.Empty<ReadingRepeat>();
    public IReadOnlyList<ReadingLimitEvaluation> ReadingLimitEvaluations { get; init; } = Array.Empty<ReadingLimitEvaluation>();
    public IReadOnlyList<ReadingAttributePair> ReadingAttributePairs { get; init; } = Array.Empty<ReadingAttributePair>();
    public IReadOnlyList<ReadingStandardSnapshot> ReadingStandards { get; init; } = Array.Empty<ReadingStandardSnapshot>();
    public IReadOnlyList<CalibrationStandardSnapshot> CalibrationStandards { get; init; } = Array.Empty<CalibrationStandardSnapshot>();
    public IReadOnlyList<EnvironmentObservation> EnvironmentObservations { get; init; } = Array.Empty<EnvironmentObservation>();
    public IReadOnlyList<OotDisposition> OotDispositions { get; init; } = Array.Empty<OotDisposition>();
    public IReadOnlyList<ServiceEvent> ServiceEvents { get; init; } = Array.Empty<ServiceEvent>();
    public IReadOnlyList<AttachmentContent> AttachmentContents { get; init; } = Array.Empty<AttachmentContent>();
    public IReadOnlyList<AttachmentRevision> Attachments { get; init; } = Array.Empty<AttachmentRevision>();
    public IReadOnlyList<AttachmentLink> AttachmentLinks { get; init; } = Array.Empty<AttachmentLink>();
    public IReadOnlyList<CustomFieldDefinitionRevision> CustomFieldDefinitions { get; init; } = Array.Empty<CustomFieldDefinitionRevision>();
    public IReadOnlyList<CustomFieldAllowedItem> CustomFieldAllowedItems { get; init; } = Array.Empty<CustomFieldAllowedItem>();
    public IReadOnlyList<CustomFieldValue> CustomFieldValues { get; init; } = Array.Empty<CustomFieldValue>();
    public IReadOnlyList<SavedViewRevision> SavedViews { get; init; } = Array.Empty<SavedViewRevision>();
    public IReadOnlyList<SavedViewColumn> SavedViewColumns { get; init; } = Array.Empty<SavedViewColumn>();
    public IReadOnlyList<SavedViewFilter> SavedViewFilters { get; init; } = Array.Empty<SavedViewFilter>();
    public IReadOnlyList<SavedViewSort> SavedViewSorts { get; init; } = Array.Empty<SavedViewSort>();
    public IReadOnlyList<LabelPayloadRevision> LabelPayloads { get; init; } = Array.Empty<LabelPayloadRevision>();
    public IReadOnlyList<ImportWarning> ImportWarnings { get; init; } = Array.Empty<ImportWarning>();
    public IReadOnlyList<UnmappedLeftover> UnmappedLeftovers { get; init; } = Array.Empty<UnmappedLeftover>();
}
