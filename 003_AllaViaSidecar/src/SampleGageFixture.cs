/*
 * Holds one sample gage's UUID, HumanGageId and optional calibration revision id.
 */
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed record SampleGageFixture(
    Guid GageUuid,
    string HumanGageId,
    string? CalibrationRevisionId = null);
