/*
 * Sets up test stores and writes records the way the program does. Each shop is a new database
 * file with a fixed name and time zone. Gage only builds an input: one variable test point and a
 * 12-month schedule, with standards and a calendar added on request. Calibrate writes in two
 * steps, saving a draft and reading it back by revision id. It then completes that stored record,
 * so readings can refer to the stored point revisions. Every write uses the shared Actor.
 */
using AllaVia.Store;

namespace AllaVia.Tests;

/// <summary>
/// Makes a shop store in a temporary folder and writes records into it the way the program does
/// (SampleShopData: SaveGage, then a calibration saved as a draft, read back and completed).
/// </summary>
internal static class TestStore
{
    internal const string ShopName = "Test Machine Shop";
    internal static readonly ActorSnapshot Actor = new("test-sid", "Test Technician", "TESTBENCH");

    internal static string CreateShop()
    {
        // Each call gets its own new temporary folder, so tests never share a store file; nothing
        // here deletes it.
        var folder = Directory.CreateTempSubdirectory("allavia-store-").FullName;
        return StoreWriter.CreateShop(Path.Combine(folder, "shop.gkdb"), ShopName, "UTC", Actor);
    }

    internal static GageRecordInput Gage(Guid uuid, string id, DateOnly inService, int? graceDays = null,
        string status = "Available", bool statusInDueList = true, string? calendarRevisionId = null,
        bool referenceStandard = false, Guid? standard = null) => new()
    {
        GageUuid = uuid,
        HumanGageId = id,
        Description = "Caliper " + id,
        EffectiveOn = inService,
        InServiceDate = inService,
        Status = new() { DisplayName = status },
        StatusParticipatesInDueList = statusInDueList,
        Kind = new() { DisplayName = "Caliper" },
        SerialNumber = "SN-" + id,
        GracePeriodDays = graceDays,
        IsReferenceStandard = referenceStandard,
        TraceabilityIdentifier = referenceStandard ? "TRACE-" + id : null,
        TestPoints =
        [
            new GageTestPointInput
            {
                // The tolerance is 0.9995 to 1.0005 in around a nominal of 1 in, which is what
                // Calibrate's pass and fail readings are measured against.
                Name = "1.0000 in", Kind = TestPointKind.Variable, Unit = "in", DecimalPrecision = 4,
                Nominal = 1m, Minimum = 0.9995m, Maximum = 1.0005m,
                Standards = standard is null ? [] : [new(standard.Value, "Use the 1 in block.")]
            }
        ],
        Schedule = new()
        {
            Meaning = ScheduleMeaning.Scheduled,
            IntervalValue = 12,
            IntervalUnit = "months",
            Calendar = calendarRevisionId is null ? null! : new GageCalendarSelection(calendarRevisionId)
        }
    };

    /// <summary>Saves a calibration draft for the gage, then completes it with one reading per point.</summary>
    internal static CalibrationWriteResult Calibrate(StoreWriter writer, string path, Guid uuid, DateOnly date, string outcome = "Pass",
        CalibrationStandardInput? standard = null)
    {
        // The draft starts from the reader's template for this gage and date, and gets its own
        // RequestId.
        var draft = StoreReader.NewCalibrationRecord(path, uuid, date) with
        {
            RequestId = Guid.NewGuid(),
            Performer = new GageTermSelection { DisplayName = "Ann Tech", TargetType = "person" },
            Provider = new GageTermSelection { DisplayName = "Test Lab", TargetType = "organization" },
            Findings = "Checked."
        };
        var saved = writer.SaveCalibrationRecord(draft, Actor);
        var record = StoreReader.ReadCalibrationRecord(path, saved.RevisionId);
        // Readings take their order from the stored points. For "Fail" each value is nominal plus
        // 0.01, so 1.0100 here, which is above the 1.0005 maximum. Other outcomes read exactly at
        // nominal.
        var readings = record.Points.Select((p, i) => new CalibrationReadingInput
        {
            PointRevisionId = p.Point.RevisionId,
            Sequence = i,
            AsFoundValue = p.Point.Nominal + (outcome == "Fail" ? 0.01m : 0m),
            AsLeftValue = p.Point.Nominal + (outcome == "Fail" ? 0.01m : 0m),
            Unit = "in",
            OriginalPrecision = 4,
            EvaluatedResult = outcome
        }).ToArray();
        // Completion uses a second, new RequestId, separate from the draft's. Standards stays null
        // unless one is passed.
        return writer.CompleteCalibrationRecord(record.Record with
        {
            RequestId = Guid.NewGuid(),
            Outcome = outcome,
            AsFoundCondition = outcome == "Fail" ? "Out" : "In",
            Readings = readings,
            Standards = standard is null ? null : [standard]
        }, Actor);
    }
}
