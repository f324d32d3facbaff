/*
 * Generates a fictional training shop bundle in an empty folder. It renders a vendor certificate
 * and two PNG images, then seeds a calibration database through one store writer in a temporary
 * folder. It writes paired spreadsheet and CSV import examples, a legacy database with its import
 * profile, and a fixtures file naming the seeded records. The finished database is copied into the
 * folder, every top-level file is hashed, and a manifest holding those hashes and the fixtures is
 * written last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Reports;
using AllaVia.Store;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace AllaVia.Sidecar;

/// <summary>
/// Creates one complete, fictional shop and a matched set of example intake
/// files.
/// </summary>
internal static class SampleShopData
{
    /// <summary>
    /// Used as the revision, entity and external key of the single seeded shop, and again in the
    /// manifest, so both identify the same shop.
    /// </summary>
    internal const string ShopIdentity = "sample-machine-shop";
    internal const string ReportName = "Sample Machine Shop - TRAINING SAMPLE";
    /// <summary>
    /// Every write below passes this actor, so all seeded revisions are attributed to the same
    /// author.
    /// </summary>
    internal static readonly ActorSnapshot Actor = new("sample-author", "Sample training records", "AllaVia");
    /// <summary>
    /// Builds deterministic GUIDs by zero-padding the number into the last group; for example,
    /// Id(5) parses "10000000-0000-0000-0000-000000000005". A number longer than twelve digits
    /// would overflow the group and make Guid.Parse throw.
    /// </summary>
    internal static Guid Id(int number) => Guid.Parse($"10000000-0000-0000-0000-{number:000000000000}");

    /// <summary>
    /// Dates default to the local current date, and every seeded date is an offset from it, so the
    /// bundle's due states track the day it is built.
    /// </summary>
    internal static void Build(string directory, DateOnly? date = null)
    {
        // A nonexistent folder is accepted and created, but a folder holding any file or subfolder
        // is refused before anything is written.
        directory = Path.GetFullPath(directory);
        if (Directory.Exists(directory)
                && Directory.EnumerateFileSystemEntries(directory).Any())
            throw new IOException(
                "Choose an empty folder for the bundled sample shop.");
        Directory.CreateDirectory(directory);
        var today = date ?? DateOnly.FromDateTime(DateTime.Today);
        // The database is built in a temporary folder and only copied in after the writer is
        // disposed, so the target folder only ever receives the finished file.
        string work = Directory.CreateTempSubdirectory("allavia-sample-build-").FullName;
        string seededPath = Path.Combine(work, "sample-shop.gkdb");
        // The certificate is rendered once and reused: it is written as a file, attached to the
        // STD-001 and CAL-001 completions, and attached to the open CAL-001 draft.
        var certificate = new ReportRenderer().Render(
            new SampleCertificate(today), ReportName, null, true);
        File.WriteAllBytes(Path.Combine(directory, "sample-vendor-certificate.pdf"), certificate);
        byte[] photo = ToolIllustration();
        File.WriteAllBytes(Path.Combine(directory, "sample-micrometer.png"), photo);
        byte[] emblem = SampleEmblem();
        ReportLogo.Decode(emblem);
        // The same hash links the shop's logo reference to the attachment content entry, whose
        // keys are built from that hash.
        string emblemHash = Convert.ToHexString(SHA256.HashData(emblem));
        using (StoreWriter writer = StoreWriter.Create(seededPath, Actor))
        {
            writer.Import(new RegisterSnapshot
            {
                Shops =
                [
                    new()
                    {
                        RevisionId = ShopIdentity,
                        EntityId = ShopIdentity,
                        ExternalKey = ShopIdentity,
                        DisplayName = "Sample Machine Shop",
                        LegalName = "Sample Machine Shop LLC",
                        ContactName = "Alex Morgan",
                        AddressLine1 = "100 Training Bench Way",
                        AddressLine2 = "Suite 2",
                        City = "Sample City",
                        Region = "MA",
                        PostalCode = "01000",
                        Phone = "(555) 010-2040",
                        Fax = "(555) 010-2041",
                        LogoContentSha256 = emblemHash,
                        TimeZoneId = "America/New_York",
                        IncludePastDue = true,
                        DueListHorizonDays = 30,
                        CertificateStatement = "TRAINING SAMPLE. Fictional measurements and records; not a calibration certificate for a real instrument."
                    }
                ],
                AttachmentContents =
                [
                    new()
                    {
                        RevisionId = "company-logo:" + emblemHash,
                        EntityId = "company-logo:" + emblemHash,
                        ExternalKey = "company-logo:" + emblemHash,
                        ContentSha256 = emblemHash,
                        ByteLength = emblem.LongLength,
                        Bytes = emblem
                    }
                ]
            },
                new ImportDescriptor("allavia-sample", "1",
                    new Dictionary<string, string>
                    {
                        ["fictional-training-data"] = new string('A', 64)
                    },
                    new string('B', 64), "sample-shop"), Actor);

            // The standard is saved first because every other gage's test points reference Id(5)
            // as their standard.
            Gage(5, "STD-001", "81-piece steel gage block set", 12, 4m, 0.00005m,
                "Alex Morgan", "Standards cabinet", standard: true);
            Calibrate(writer, seededPath, 5, today.AddMonths(-2), "Pass",
                pdf: certificate);
            Gage(1, "MIC-001", "0-1 in outside micrometer", 6, 1m, 0.0001m,
                "Alex Morgan", "Inspection bench");
            // Two passing six-month calibrations give MIC-001 a history of more than one record.
            Calibrate(writer, seededPath, 1, today.AddMonths(-12), "Pass");
            Calibrate(writer, seededPath, 1, today.AddMonths(-6), "Pass");
            Gage(2, "CAL-001", "0-6 in digital caliper", 12, 6m, 0.0005m,
                "Sam Rivera", "Tool crib");
            Calibrate(writer, seededPath, 2, today.AddYears(-1), "Pass",
                pdf: certificate);
            // This CAL-001 record is saved as a draft only and never completed, so it stays open
            // with the vendor PDF attached and waits for readings.
            var sampleCalibration = StoreReader.NewCalibrationRecord(
                    seededPath, Id(2), today) with
            {
                RequestId = Guid.NewGuid(),
                Performer = Person("Sample vendor technician"),
                Provider = Organization("Sample Calibration Laboratory"),
                CertificateNumber = "SAMPLE-CERT-204",
                CertificateIssuer = "Sample Calibration Laboratory",
                Files = new RecordFileChanges(
                    Convert.ToHexString(SHA256.HashData(Array.Empty<byte>())),
                    [
                        new(Guid.NewGuid(),
                            "sample-vendor-certificate.pdf",
                            "application/pdf", certificate)
                    ], []),
                Findings =
                    "Vendor PDF is attached. Review it and enter or review the readings before completing this calibration."
            };
            var sampleCalibrationCase =
                writer.SaveCalibrationRecord(sampleCalibration, Actor);
            Gage(3, "MIC-002", "1-2 in outside micrometer", 6, 2m, 0.0001m,
                "Sam Rivera", "Lathe 2");
            Calibrate(writer, seededPath, 3, today.AddMonths(-7), "Pass");
            Gage(4, "IND-001", "0-1 in dial indicator", 12, 1m, 0.001m,
                "Alex Morgan", "Inspection bench");
            Calibrate(writer, seededPath, 4, today.AddYears(-1), "Pass");
            // A spot check thirty days ago sits between the annual calibration and today's
            // failure, so the failing record follows a recent passing check.
            Calibrate(writer, seededPath, 4, today.AddDays(-30), "Pass",
                "Verification Check");
            // The revision of this failing record is kept so the fixtures can point at it.
            var failing = Calibrate(writer, seededPath, 4, today, "Fail");
            Gage(6, "CAL-002", "0-12 in digital caliper", 12, 12m, 0.0005m,
                "Sam Rivera", "Mill 1");
            // A date eleven months back plus seven days puts CAL-002's twelve-month anniversary
            // about five weeks after today.
            Calibrate(writer, seededPath, 6, today.AddMonths(-11).AddDays(7), "Pass");
            writer.RecordCustody(new CustodyInput(Guid.NewGuid(), Id(6),
                null, "checkout", "Sam Rivera", "Mill 1", "SAMPLE-JOB-204", null), Actor);
            var kit = writer.SaveToolKit(new ToolKitInput(Guid.NewGuid(), null,
                "First-piece inspection kit",
                "Micrometer and caliper for first-piece inspection.",
                [Id(1), Id(2)], false), Actor);
            writer.SaveScanCode(new ScanCodeInput(Guid.NewGuid(), null, "person",
                "BADGE-ALEX", "Alex Morgan", false), Actor);
            writer.SaveScanCode(new ScanCodeInput(Guid.NewGuid(), null, "person",
                "BADGE-SAM", "Sam Rivera", false), Actor);
            writer.SaveScanCode(new ScanCodeInput(Guid.NewGuid(), null, "job",
                "JOB-204", "SAMPLE-JOB-204", false), Actor);
            CreateExamples(directory, today);
            // Each fixture pairs a GUID or revision with the human key used to find it. The kit is
            // cast to RegisterRow to read its revision id, and the CAL-001 entry appears twice
            // with the same draft revision.
            var fixtures = new SampleFixtures(
                new(Id(1), "MIC-001"),
                new(Id(2), "CAL-001", sampleCalibrationCase.RevisionId),
                new(Id(3), "MIC-002"),
                new(Id(4), "IND-001", failing.RevisionId),
                new(Id(5), "STD-001"),
                new(((RegisterRow)kit).RevisionId, kit.Name),
                new(Id(2), "CAL-001", sampleCalibrationCase.RevisionId),
                new("BADGE-ALEX", "JOB-204"));
            File.WriteAllText(Path.Combine(directory, "fixtures.json"),
                JsonSerializer.Serialize(fixtures, Protocol.JsonOptions));

            // The local function captures writer, today and photo. Each gage gets three test
            // points, at a quarter, a half and all of its range, each with limits of two
            // resolutions either side. For MIC-001, with a range of 1 and a resolution of 0.0001,
            // the points are 0.25, 0.5 and 1.0, and the first is named "0.2500 in" with limits
            // 0.2498 to 0.2502.
            GageWriteResult Gage(
                int number, string id, string description, int months,
                decimal range, decimal resolution, string owner, string location,
                bool standard = false)
            {
                var points = new[] { range / 4, range / 2, range }.Select(n => new GageTestPointInput
                {
                    Name = n.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + " in",
                    Kind = TestPointKind.Variable,
                    Unit = "in",
                    DecimalPrecision = 4,
                    Nominal = n,
                    Minimum = n - resolution * 2,
                    Maximum = n + resolution * 2,
                    Standards = standard
                        ? Array.Empty<GageTestPointStandardInput>()
                        : [new(Id(5), "Use the calibrated block closest to this point.")]
                }).ToArray();
                return writer.SaveGage(new GageRecordInput
                {
                    GageUuid = Id(number),
                    HumanGageId = id,
                    Description = description,
                    EffectiveOn = today.AddYears(-2),
                    InServiceDate = today.AddYears(-2),
                    Status = new() { DisplayName = "Available" },
                    Kind = new()
                    {
                        DisplayName = standard ? "Gage blocks"
                            : id.StartsWith("MIC", StringComparison.Ordinal) ? "Micrometer"
                            : id.StartsWith("CAL", StringComparison.Ordinal) ? "Caliper"
                            : "Indicator"
                    },
                    Manufacturer = new() { DisplayName = "Sample Instrument Works" },
                    Model = standard ? "GB-81" : "Training series",
                    SerialNumber = "SAMPLE-" + number.ToString("0000", System.Globalization.CultureInfo.InvariantCulture),
                    MeasurementUnit = new() { DisplayName = "in" },
                    RangeMinimum = 0,
                    RangeMaximum = range,
                    Resolution = resolution,
                    Owner = new() { DisplayName = owner, TargetType = "person" },
                    StorageLocation = new() { DisplayName = location },
                    Assignment = new() { DisplayName = location },
                    Department = new() { DisplayName = "Quality" },
                    Calibrator = new()
                    {
                        DisplayName = "Sample calibration bench",
                        TargetType = "organization"
                    },
                    IsReferenceStandard = standard,
                    TraceabilityIdentifier = standard ? "SAMPLE-REF-2026" : null,
                    EstimatedCalibrationHours = 0.25m,
                    EstimatedCalibrationCost = 25,
                    TestPoints = points,
                    Schedule = new()
                    {
                        Meaning = ScheduleMeaning.Scheduled,
                        IntervalValue = months,
                        IntervalUnit = "months"
                    },
                    Notes = "Fictional training instrument. Practice changes affect only the Sample Shop.",
                    Photo = number == 1 ? new()
                    {
                        Bytes = photo,
                        OriginalFilename = "sample-micrometer.png",
                        MimeType = "image/png"
                    } : null
                }, Actor);
            }
        }
        // The copy runs after the writer's using block has disposed it. Overwrite is false, but
        // the emptiness check at the start means nothing can collide.
        File.Copy(seededPath, Path.Combine(directory, "sample-shop.gkdb"), false);
        File.Delete(seededPath);
        Directory.Delete(work);
        // Only top-level files are hashed, and the manifest is written afterwards, so its own hash
        // is never in the dictionary.
        var fileHashes = Directory.GetFiles(directory)
            .ToDictionary(Path.GetFileName, FileHash, StringComparer.Ordinal);
        // The fixtures are read back from disk, so the manifest embeds what fixtures.json actually
        // deserializes to.
        var storedFixtures = JsonSerializer.Deserialize<SampleFixtures>(
            File.ReadAllBytes(Path.Combine(directory, "fixtures.json")), Protocol.JsonOptions)!;
        File.WriteAllText(Path.Combine(directory, "sample-manifest.json"),
            JsonSerializer.Serialize(new SampleBundle(1, today,
                ShopIdentity, storedFixtures, fileHashes), Protocol.JsonOptions));
    }

    private static GageTermSelection Person(string name) => new()
    { DisplayName = name, TargetType = "person" };

    private static GageTermSelection Organization(string name) => new()
    { DisplayName = name, TargetType = "organization" };

    /// <summary>
    /// Streams the file into SHA-256 and returns uppercase hex; the manifest uses this for every
    /// bundle file.
    /// </summary>
    internal static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Seeds one calibration in two writes: it saves a draft, reads it back to get the stored test
    /// points, then completes it with readings and an optional PDF. The reads use the same path the
    /// open writer is writing to, between writes.
    /// </summary>
    private static CalibrationWriteResult Calibrate(
        StoreWriter writer, string path, int number, DateOnly date,
        string outcome, string workType = "Calibration", byte[]? pdf = null)
    {
        var draft = StoreReader.NewCalibrationRecord(path, Id(number), date) with
        {
            RequestId = Guid.NewGuid(),
            WorkType = workType,
            SelectedPointRevisionIds = workType == "Verification Check"
                ? StoreReader.ReadGageRecord(path, Id(number), true).Current.TestPoints
                    .Select(p => p.RevisionId).ToArray()
                : null,
            Performer = Person("Alex Morgan"),
            Provider = Organization("Sample calibration bench"),
            ActualHours = 0.25m,
            Environment =
            [
                new("Temperature", 20m, "C", "Sample room reading")
            ],
            Findings = outcome == "Fail"
                ? "At full travel the indicator reads 0.005 in high. Check work since the last passing spot check."
                : "All tested points met their limits."
        };
        var saved = writer.SaveCalibrationRecord(draft, Actor);
        // The record is read back after saving because the readings must carry the revision ids
        // and nominals of the points the store attached to the draft.
        var record = StoreReader.ReadCalibrationRecord(path, saved.RevisionId);
        var points = record.Points;
        // Every reading equals its nominal except the last point of a failing run, which gets
        // 0.005 added. For IND-001, with a range of 1 and a resolution of 0.001, the last point is
        // 1.0 with a maximum of 1.002, so 1.005 falls outside the limit, as the findings text
        // describes.
        var readings = points.Select((p, i) => new CalibrationReadingInput
        {
            PointRevisionId = p.Point.RevisionId,
            Sequence = i,
            AsFoundValue = p.Point.Nominal
                + (outcome == "Fail" && i == points.Count - 1 ? 0.005m : 0),
            AsLeftValue = p.Point.Nominal
                + (outcome == "Fail" && i == points.Count - 1 ? 0.005m : 0),
            Unit = "in",
            OriginalPrecision = 4,
            EvaluatedResult = outcome == "Fail" && i == points.Count - 1
                ? "Fail" : "Pass"
        }).ToArray();
        // Completion sends a fresh request id, separate from the draft save's.
        return writer.CompleteCalibrationRecord(record.Record with
        {
            RequestId = Guid.NewGuid(),
            Outcome = outcome,
            AsFoundCondition = outcome == "Fail" ? "Out" : "In",
            Readings = readings,
            Files = pdf is null ? null
                : new RecordFileChanges(
                    StoreReader.ReadRecordFiles(
                            path, "calibration", saved.RevisionId,
                            false, false).Version,
                    [
                        new(Guid.NewGuid(),
                            "sample-vendor-certificate.pdf",
                            "application/pdf", pdf)
                    ], [])
        }, Actor);
    }

    /// <summary>
    /// Draws a flat 512 by 192 emblem with three light blocks on a dark ground. Smoothing is off so
    /// the block edges stay sharp, and the bytes are PNG-encoded.
    /// </summary>
    private static byte[] SampleEmblem()
    {
        using var bitmap = new Bitmap(512, 192, PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        graphics.Clear(Color.FromArgb(27, 58, 46));
        using var brush = new SolidBrush(Color.FromArgb(232, 236, 230));
        graphics.FillRectangle(brush, 32, 40, 88, 112);
        graphics.FillRectangle(brush, 152, 56, 312, 32);
        graphics.FillRectangle(brush, 152, 112, 216, 24);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Draws a simple micrometer picture, labelled as an illustration, and returns it as PNG bytes.
    /// </summary>
    private static byte[] ToolIllustration()
    {
        using var bitmap = new Bitmap(720, 420);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.Clear(Color.FromArgb(239, 243, 241));
        using var frame = new Pen(Color.FromArgb(48, 78, 63), 42);
        graphics.DrawArc(frame, 130, 65, 270, 270, 55, 255);
        using var steel = new SolidBrush(Color.FromArgb(150, 158, 160));
        graphics.FillRectangle(steel, 320, 125, 210, 34);
        graphics.FillRectangle(steel, 120, 125, 70, 34);
        using var dial = new SolidBrush(Color.FromArgb(63, 72, 77));
        graphics.FillRectangle(dial, 490, 112, 100, 60);
        using var mark = new Pen(Color.White, 2);
        // A tick every nine pixels from 502 while below 584 draws ten lines, the last at 583,
        // inside the dial rectangle.
        for (int x = 502; x < 584; x += 9)
            graphics.DrawLine(mark, x, 116, x, 168);
        using var font = new Font("Segoe UI", 16);
        using var small = new Font("Segoe UI", 10);
        using var ink = new SolidBrush(Color.FromArgb(37, 48, 41));
        graphics.DrawString("MIC-001  |  0-1 in micrometer", font, ink, 140, 350);
        graphics.DrawString("SAMPLE ILLUSTRATION", small, ink, 20, 20);
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the same twelve invented rows to both a workbook and a CSV. The workbook adds layout
    /// an importer must cope with: a title, a blank row, a header on row 3, a highlighted row, a
    /// cell comment, a hyperlink and a trailing note.
    /// </summary>
    private static void CreateExamples(string directory, DateOnly today)
    {
        string[] headers = ["Gage ID", "Description", "Calibration interval",
            "Last calibration", "Serial number", "Location", "Notes",
            "Certificate"];
        // The CSV starts with the header line, then gains one joined line per row. No value
        // contains a comma, so plain joining needs no quoting.
        var rows = new List<string> { string.Join(',', headers) };
        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("Gages");
        sheet.CreateRow(0).CreateCell(0).SetCellValue(
            "Sample Machine Shop - training import, fictional records");
        // The title is merged across columns 0 to 7, the width of the eight headers.
        sheet.AddMergedRegion(new CellRangeAddress(0, 0, 0, 7));
        // Row index 2 is the third row, the one the read-me sheet tells users to choose as the
        // header.
        var header = sheet.CreateRow(2);
        for (int i = 0; i < headers.Length; i++)
            header.CreateCell(i).SetCellValue(headers[i]);
        var overdueStyle = workbook.CreateCellStyle();
        overdueStyle.FillForegroundColor = IndexedColors.Rose.Index;
        overdueStyle.FillPattern = FillPattern.SolidForeground;
        for (int n = 1; n <= 12; n++)
        {
            string[] values =
            [
                $"IMP-{n:000}",
                n % 2 == 0 ? "Digital caliper" : "Outside micrometer",
                n == 3 ? "12" : n % 2 == 0 ? "annual" : "6 mo",
                today.AddMonths(n == 4 ? -14 : -3)
                    .ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                $"SAMPLE-IMP-{n:000}", "Tool crib",
                "Fictional training import",
                n == 1 ? "sample-vendor-certificate.pdf" : string.Empty
            ];
            rows.Add(string.Join(',', values));
            // Data rows go to sheet rows 3 through 14, directly under the header.
            var excelRow = sheet.CreateRow(n + 2);
            for (int i = 0; i < values.Length; i++)
                excelRow.CreateCell(i).SetCellValue(values[i]);
            if (n == 4)
                foreach (var cell in excelRow.Cells)
                    cell.CellStyle = overdueStyle;
            if (n == 2)
            {
                var creationHelper = workbook.GetCreationHelper();
                var comment = sheet.CreateDrawingPatriarch().CreateCellComment(
                    creationHelper.CreateClientAnchor());
                comment.Author = "Sample shop";
                comment.String = creationHelper.CreateRichTextString(
                    "Keep this caliper at the inspection bench.");
                // The comment goes on column 6, the Notes column.
                excelRow.GetCell(6).CellComment = comment;
            }
            if (n == 1)
            {
                var link = workbook.GetCreationHelper().CreateHyperlink(
                    HyperlinkType.File);
                link.Address = "sample-vendor-certificate.pdf";
                // The file hyperlink on column 7, the Certificate column, points to the PDF by its
                // bare file name, which is written into the same folder.
                excelRow.GetCell(7).Hyperlink = link;
            }
        }
        // Row 15 is left blank, so the note sits apart from the data rows.
        sheet.CreateRow(16).CreateCell(0).SetCellValue(
            "Notes: pink rows are overdue. Confirm the unit for the bare 12 interval before importing.");
        for (int i = 0; i < headers.Length; i++)
            sheet.SetColumnWidth(i, i == 1 ? 8000 : 6000);
        workbook.CreateSheet("Read me").CreateRow(0).CreateCell(0).SetCellValue(
            "Use the Gages sheet. Choose row 3 as the header. All records are fictional.");
        using (var stream = File.Create(Path.Combine(directory, "sample-gages.xlsx")))
            workbook.Write(stream, leaveOpen: true);
        // The CSV is written with a UTF-8 byte-order mark.
        File.WriteAllLines(Path.Combine(directory, "sample-gages.csv"), rows,
            new UTF8Encoding(true));

        StoreWriter.CreateSampleImportExample(
            Path.Combine(directory, "sample-legacy.db3"), today);
        // The profile maps logical gage and calibration fields to columns of the legacy database's
        // instruments and history tables. It also translates the source codes P to Pass and M to
        // months.
        var profile = new AllaVia.Importing.ImportProfile
        {
            SourceLineage = Guid.Parse("20000000-0000-0000-0000-000000000001"),
            DisplayName = "Sample Machine Shop - practice import",
            ShopTimeZoneId = "America/New_York",
            Outcomes = new Dictionary<string, string> { ["P"] = "Pass" },
            IntervalUnits = new Dictionary<string, string> { ["M"] = "months" },
            Tables = new()
            {
                ["gages"] = new()
                {
                    Table = "instruments",
                    Fields = new()
                    {
                        ["key"] = "id", ["id"] = "label",
                        ["description"] = "description", ["serial"] = "serial",
                        ["nextDue"] = "due", ["interval"] = "interval",
                        ["intervalUnit"] = "unit"
                    }
                },
                ["calibrations"] = new()
                {
                    Table = "history",
                    Fields = new()
                    {
                        ["key"] = "id", ["gageKey"] = "instrument",
                        ["performedAt"] = "performed", ["outcome"] = "result",
                        ["completed"] = "completed", ["performer"] = "person"
                    }
                }
            }
        };
        File.WriteAllText(Path.Combine(directory, "sample-legacy-profile.json"),
            JsonSerializer.Serialize(profile, Protocol.JsonOptions));
    }

    /// <summary>
    /// Prints a fixed one-page vendor certificate for CAL-001, dated by the date passed in.
    /// </summary>
    private sealed class SampleCertificate : IPrintableReport
    {
        private readonly DateOnly date;

        public SampleCertificate(DateOnly date) => this.date = date;

        public string Title => "Sample vendor calibration certificate";

        public void Compose(ReportDocumentBuilder page)
        {
            page.AddTitle("Sample Calibration Laboratory");
            page.AddParagraph("TRAINING SAMPLE - fictional instrument and measurements", true);
            page.AddParagraph($"Certificate: SAMPLE-CERT-204    Date: {date:yyyy-MM-dd}", false);
            page.AddParagraph(
                "Customer: Sample Machine Shop\nGage: CAL-001 / Digital caliper, 0-6 in\nSerial: SAMPLE-0002\nResult: PASS\nTemperature: 20.0 C",
                false);
            // The nominal column matches the points Gage gives CAL-001: 6/4 = 1.5, 6/2 = 3 and 6.
            // The ±0.0010 limit is twice its 0.0005 resolution.
            page.AddTable(
                ["Nominal (in)", "As found (in)", "As left (in)", "Limit (in)"],
                [
                    ["1.5000", "1.5000", "1.5000", "±0.0010"],
                    ["3.0000", "3.0005", "3.0005", "±0.0010"],
                    ["6.0000", "6.0005", "6.0005", "±0.0010"]
                ],
                [1.4, 1.4, 1.4, 1.6]);
            page.AddParagraph(
                "Reference: STD-001 gage blocks. This example demonstrates certificate intake only and does not assert accredited calibration or real traceability.",
                false);
        }
    }
}
