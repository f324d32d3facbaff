using System;

namespace AllaVia.Store;

/// <summary>
/// Record equality compares every field, revision ids included. The first nine values are required;
/// the rest default to null or false, so a row built without them has no interval, custody or usage
/// data.
/// </summary>
public sealed record GageRegisterRow(
    Guid GageUuid,
    string HumanGageId,
    string Description,
    string Status,
    string StatusRevisionId,
    string Assignment,
    string Kind,
    DateOnly? NextDueDate,
    bool IsArchived,
    string? SerialNumber = null,
    string? StorageLocation = null,
    DateOnly? LastCalibrationDate = null,
    int? IntervalValue = null,
    string? IntervalUnit = null,
    bool IsReferenceStandard = false,
    string? AssetNumber = null,
    string? Model = null,
    string? Owner = null,
    string? Manufacturer = null,
    string? MeasurementUnit = null,
    string? Calibrator = null,
    bool InProgress = false,
    string? CustodyHolder = null,
    string? CustodyDestination = null,
    string? UsageState = null,
    string? UsageRemaining = null,
    string? UsageUnit = null,
    string? RevisionId = null);
