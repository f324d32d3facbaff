/*
 * Renders each printable report for one shared shop to PDF and checks the extracted text for the
 * gage IDs, dates and shop name it must or must not show. ReportShop is built once for the class
 * through IClassFixture, so every test reads the same store: a reference standard, a caliper
 * calibrated against it and an overdue micrometer. Text reads page text with PdfPig.
 * BlackRectangles collects the filled black shapes on page 1, so the label tests can rebuild the
 * QR matrix or Code 128 row and decode it with ZXing, which checks the printed symbol itself and
 * not only the text.
 */
using AllaVia.Due;
using AllaVia.Reports;
using AllaVia.Store;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace AllaVia.Tests;

/// <summary>
/// One shop for all report tests: a reference standard STD-001, a caliper CAL-001 calibrated with
/// it (due 2027-06-01), and a micrometer MIC-002 overdue since 2026-05-15.
/// </summary>
public sealed class ReportShop
{
    /// <summary>
    /// AsOf falls after MIC-002's due date (2026-05-15) and before CAL-001's (2027-06-01), which is
    /// why the overdue list holds the micrometer and not the caliper.
    /// </summary>
    internal static readonly DateOnly AsOf = new(2026, 6, 15);
    /// <summary>
    /// Each fixture instance creates its own shop file, so these tests never share a store with
    /// other test classes.
    /// </summary>
    internal readonly string Path = TestStore.CreateShop();
    internal readonly Guid Standard = Guid.NewGuid(), Caliper = Guid.NewGuid(), Micrometer = Guid.NewGuid();
    /// <summary>
    /// Revision id of the caliper's calibration, kept so the calibration evidence test can read
    /// that exact record back.
    /// </summary>
    internal readonly string CaliperCalibration;

    public ReportShop()
    {
        var since = new DateOnly(2024, 1, 2);
        // One writer does all the setup in order: the standard must be saved and calibrated before
        // the caliper's calibration can name it as the standard used.
        using var writer = StoreWriter.Open(Path, TestStore.Actor);
        writer.SaveGage(TestStore.Gage(Standard, "STD-001", since, referenceStandard: true), TestStore.Actor);
        TestStore.Calibrate(writer, Path, Standard, new(2026, 5, 1));
        writer.SaveGage(TestStore.Gage(Caliper, "CAL-001", since, standard: Standard), TestStore.Actor);
        // HumanGageIdAtUse records the standard's human ID as it was at use, the STD-001 that the
        // calibration evidence and traceability reports are expected to print.
        CaliperCalibration = TestStore.Calibrate(writer, Path, Caliper, new(2026, 6, 1),
            standard: new() { StandardGageUuid = Standard, HumanGageIdAtUse = "STD-001" }).RevisionId;
        writer.SaveGage(TestStore.Gage(Micrometer, "MIC-002", since), TestStore.Actor);
        TestStore.Calibrate(writer, Path, Micrometer, new(2025, 5, 15));
    }

    /// <summary>
    /// Single throws unless the store holds exactly one current shop revision.
    /// </summary>
    internal ShopRevision Shop => StoreReader.ReadCurrent<ShopRevision>(Path).Single();

    /// <summary>
    /// Reads the caliper's current revision id first, because the evidence snapshot is taken for
    /// one specific gage revision.
    /// </summary>
    internal GageEvidenceSnapshot CaliperEvidence() =>
        StoreReader.ReadGageEvidence(Path, Caliper, StoreReader.ReadGageRecord(Path, Caliper, false).Current.RevisionId);
}

public sealed class ReportsTests(ReportShop shop) : IClassFixture<ReportShop>
{
    private const string LicensedTo = "Licensed Test Company";

    /// <summary>
    /// Pages are joined with newlines, so an assertion finds a value on any page of the report.
    /// </summary>
    private static string Text(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return string.Join("\n", document.GetPages().Select(page => ContentOrderTextExtractor.GetText(page)));
    }

    /// <summary>
    /// Every report here is rendered for the same non-blank licensed name; a blank name is refused,
    /// as ReportWithoutALicensedNameIsRefused shows.
    /// </summary>
    private static byte[] Render(IPrintableReport report) => new ReportRenderer().Render(report, LicensedTo);

    [Fact]
    public void OverdueListPrintsOnlyTheOverdueGage()
    {
        var rows = DueEngine.Classify(StoreReader.ReadDueSnapshot(shop.Path), ReportShop.AsOf, false);

        var text = Text(Render(new OverdueGagesReport(rows, shop.Shop.DisplayName, ReportShop.AsOf, shop.Shop)));

        Assert.Contains("MIC-002", text);
        Assert.Contains("2026-05-15", text);
        Assert.Contains(TestStore.ShopName, text);
        // The caliper is not due until 2027-06-01, so on AsOf it must be absent from the overdue
        // list.
        Assert.DoesNotContain("CAL-001", text);
    }

    [Fact]
    public void GageInventoryListsEveryGageWithItsDueDate()
    {
        var inventory = StoreReader.ReadGageInventory(shop.Path, new GageInventoryOptions());

        var text = Text(Render(new GageInventoryReport(inventory)));

        Assert.Contains("STD-001", text);
        Assert.Contains("CAL-001", text);
        Assert.Contains("MIC-002", text);
        Assert.Contains("2027-06-01", text);
        Assert.Contains(TestStore.ShopName, text);
    }

    [Fact]
    public void GageEvidenceReportShowsTheGageAndItsDueDate()
    {
        var text = Text(Render(new GageEvidenceReport(shop.CaliperEvidence(), DateTimeOffset.UtcNow)));

        Assert.Contains("CAL-001", text);
        Assert.Contains("2027-06-01", text);
        Assert.Contains(TestStore.ShopName, text);
    }

    [Fact]
    public void CalibrationEvidenceReportShowsTheCalibrationAndTheStandardUsed()
    {
        var evidence = StoreReader.ReadCalibrationEvidence(shop.Path, shop.CaliperCalibration);

        var text = Text(Render(new CalibrationEvidenceReport(evidence, DateTimeOffset.UtcNow)));

        Assert.Contains("CAL-001", text);
        // 2026-06-01 is the calibration date and 2027-06-01 the next due date, so both dates must
        // appear.
        Assert.Contains("2026-06-01", text);
        Assert.Contains("2027-06-01", text);
        Assert.Contains("STD-001", text);
        Assert.Contains(TestStore.ShopName, text);
    }

    [Fact]
    public void StandardsTraceabilityReportTiesTheStandardToTheGageItCalibrated()
    {
        var snapshot = StoreReader.ReadStandardsTraceability(shop.Path, new StandardsTraceabilityOptions());

        var text = Text(Render(new StandardsTraceabilityReport(snapshot, DateTimeOffset.UtcNow)));

        Assert.Contains("STD-001", text);
        Assert.Contains("CAL-001", text);
        Assert.Contains("2026-06-01", text);
        Assert.Contains(TestStore.ShopName, text);
    }

    [Fact]
    public void RecoveryKitPrintsTheKeyInGroups()
    {
        // A 64-character lowercase hex key made of the 16-character pattern repeated four times.
        var key = string.Concat(Enumerable.Repeat("0123456789abcdef", 4));

        var text = Text(new ReportRenderer().Render(new RecoveryKitReport("shop.gkdb", key, "2026-06-15 10:00 +00:00"), shop.Shop.DisplayName));

        // Removing the hyphens shows the key is printed in upper case; the second check shows
        // groups of eight, because "89ABCDEF-01234567" only occurs where one repeat of the pattern
        // meets the next.
        Assert.Contains("0123456789ABCDEF", text.Replace("-", ""));
        Assert.Contains("89ABCDEF-01234567", text);
        Assert.Contains("shop.gkdb", text);
    }

    [Fact]
    public void RecoveryKitWithAMalformedKeyIsRefused()
    {
        Assert.Throws<ArgumentException>(() =>
            new ReportRenderer().Render(new RecoveryKitReport("shop.gkdb", "not-a-key", "now"), TestStore.ShopName));
    }

    [Fact]
    public void ReportWithoutALicensedNameIsRefused()
    {
        var inventory = StoreReader.ReadGageInventory(shop.Path, new GageInventoryOptions());

        // A whitespace-only name counts as missing and fails with MissingLicensedTo rather than
        // printing a blank licensee.
        var refused = Assert.Throws<ReportRenderException>(() => new ReportRenderer().Render(new GageInventoryReport(inventory), " "));

        Assert.Equal(ReportErrorCode.MissingLicensedTo, refused.Code);
    }

    [Fact]
    public void GageLabelCarriesTheDueDateAndAQrCodeThatScansToTheGage()
    {
        var report = new GageLabelReport(shop.CaliperEvidence(), DateTimeOffset.UtcNow,
            new GageLabelOptions("label-large", "schedule", IncludeQr: true));

        var pdf = Render(report);

        var text = Text(pdf);
        Assert.Contains("CAL-001", text);
        Assert.Contains("2027-06-01", text);
        var bars = BlackRectangles(pdf);
        // Each black rectangle is taken as one horizontal run of dark modules one module tall, so
        // the smallest height gives the module size.
        var module = bars.Min(r => r.Height);
        double left = bars.Min(r => r.Left), top = bars.Max(r => r.Top);
        var size = (int)Math.Round((bars.Max(r => r.Right) - left) / module);
        var matrix = new BitMatrix(size);
        foreach (var bar in bars)
            matrix.setRegion((int)Math.Round((bar.Left - left) / module), (int)Math.Round((top - bar.Top) / module),
                (int)Math.Round(bar.Width / module), 1);
        // The matrix is already aligned module by module, so the QR decoder is run on it directly
        // with no detection step.
        var scanned = new ZXing.QrCode.Internal.Decoder().decode(matrix, null).Text;
        Assert.Equal(new GageIdentityCode.Parsed(GageIdentityCode.Kind.Valid, shop.Caliper), GageIdentityCode.Parse(scanned));
    }

    [Fact]
    public void GageLabelWithCode128CarriesTheGageId()
    {
        var report = new GageLabelReport(shop.CaliperEvidence(), DateTimeOffset.UtcNow,
            new GageLabelOptions("label-large", "identity", Barcode: "code128"));

        var bars = BlackRectangles(Render(report));

        // The narrowest bar gives the module width; left is moved 10 modules further out and 10
        // modules are added on the right, giving the reader the quiet zones it needs.
        var module = bars.Min(r => r.Width);
        var left = bars.Min(r => r.Left) - 10 * module;
        var row = new BitArray((int)Math.Round((bars.Max(r => r.Right) - left) / module) + 10);
        foreach (var bar in bars)
            row.setRange((int)Math.Round((bar.Left - left) / module), (int)Math.Round((bar.Right - left) / module));
        Assert.Equal("CAL-001", new Code128Reader().decodeRow(0, row, null).Text);
    }

    /// <summary>
    /// Only page 1 is read, and only filled paths whose fill is pure black RGB (0, 0, 0), so text
    /// and other colours do not become bars.
    /// </summary>
    private static IReadOnlyList<UglyToad.PdfPig.Core.PdfRectangle> BlackRectangles(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        return document.GetPage(1).Paths
            .Where(path => path.IsFilled && path.FillColor?.ToRGBValues() == (0, 0, 0))
            .Select(path => path.GetBoundingRectangle()!.Value)
            .ToArray();
    }
}
