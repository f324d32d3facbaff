/*
 * Plain records carry the sample's fixtures: SampleFixtures groups the gages, kit and scan codes,
 * and SampleBundle ties them to a version, an as-of date, a shop entity id and named files.
 * SpotCheckGage builds a new fixture on every read and has no backing field, so record equality
 * ignores it.
 */
using System.Text.Json.Nodes;
using AllaVia.Due;
using AllaVia.Importing;

namespace AllaVia.Sidecar;

/// <summary>
/// The kit the sample issues, by id and name.
/// </summary>
internal sealed record SampleKitFixture(string Id, string Name);

/// <summary>
/// The codes the sample scans: a badge and a job.
/// </summary>
internal sealed record SampleScanFixtures(string Badge, string Job);

/// <summary>
/// The sample's fixtures: the gages, the kit and the scan codes it is built from.
/// </summary>
internal sealed record SampleFixtures(
    SampleGageFixture Micrometer,
    SampleGageFixture Caliper,
    SampleGageFixture OverdueMicrometer,
    SampleGageFixture FailedIndicator,
    SampleGageFixture ReferenceStandard,
    SampleKitFixture Kit,
    SampleGageFixture VendorCalibration,
    SampleScanFixtures ScanCodes)
{
    /// Derived, not stored.
    public SampleGageFixture SpotCheckGage => new(
        SampleShopData.Id(6), "CAL-002", null);
}

/// <summary>
/// Record equality compares Files by reference, so two bundles whose dictionaries hold the same
/// entries are still unequal.
/// </summary>
internal sealed record SampleBundle(
    int Version,
    DateOnly AsOf,
    string ShopEntityId,
    SampleFixtures Fixtures,
    Dictionary<string, string> Files);
