/*
 * Checks how DueEngine.Classify places a gage's due date into a bucket. Each test writes gages and
 * calibrations into a test store through StoreWriter and closes the writer. It then reads the
 * store's due snapshot and classifies it as of a chosen date. Due dates come from a calibration
 * twelve months earlier, moved forward past closed days when the gage uses a shop calendar.
 */
using AllaVia.Due;
using AllaVia.Store;

namespace AllaVia.Tests;

/// <summary>
/// Due classification as the due board and reminders run it: records saved in a test store, the
/// store's due snapshot, then DueEngine.Classify.
/// </summary>
public sealed class DueTests
{
    /// <summary>
    /// Classifies the whole snapshot as of asOf and picks the row for one human gage ID. Single
    /// fails if that ID is missing or appears twice.
    /// </summary>
    private static DueClassificationRow Classify(string path, string gageId, DateOnly asOf) =>
        DueEngine.Classify(StoreReader.ReadDueSnapshot(path), asOf, false).Single(row => row.HumanGageId == gageId);

    /// <summary>Calibrated 2025-06-02 on a 12-month interval, so due 2026-06-02.</summary>
    [Theory]
    [InlineData(10, 10, DueBucket.Overdue)]
    [InlineData(10, 11, DueBucket.OverdueBeyondGrace)]
    [InlineData(null, 1, DueBucket.OverdueBeyondGrace)]
    [InlineData(null, 0, DueBucket.DueToday)]
    public void PastDueGagesAreOverdueWithinTheirGracePeriodAndBeyondGraceAfterIt(int? graceDays, int daysPastDue, DueBucket expected)
    {
        // Each theory row builds its own store, so rows do not share gages.
        var path = TestStore.CreateShop();
        var gage = Guid.NewGuid();
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            // A null graceDays leaves the gage without a grace period, and the row reports that as
            // null.
            writer.SaveGage(TestStore.Gage(gage, "CAL-001", new(2024, 1, 2), graceDays: graceDays), TestStore.Actor);
            TestStore.Calibrate(writer, path, gage, new(2025, 6, 2));
        }
        // The gage is due 2026-06-02. With 10 grace days, 2026-06-12 (10 days past) is still
        // Overdue and 2026-06-13 is OverdueBeyondGrace. With no grace, one day past is already
        // beyond grace, and the due day itself is DueToday.
        var due = new DateOnly(2026, 6, 2);

        var row = Classify(path, "CAL-001", due.AddDays(daysPastDue));

        // The due date is the same whichever as-of date is used.
        Assert.Equal((expected, due), (row.Bucket, row.DueDate));
        Assert.Equal(graceDays, row.GracePeriodDays);
        Assert.True(row.IsInDueList);
    }

    [Fact]
    public void A_gage_whose_status_leaves_the_due_list_is_excluded_even_when_past_due()
    {
        var path = TestStore.CreateShop();
        Guid available = Guid.NewGuid(), stored = Guid.NewGuid();
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            writer.SaveGage(TestStore.Gage(available, "CAL-001", new(2024, 1, 2)), TestStore.Actor);
            // The status In storage is saved as not taking part in the due list.
            writer.SaveGage(TestStore.Gage(stored, "CAL-002", new(2024, 1, 2), status: "In storage", statusInDueList: false), TestStore.Actor);
            TestStore.Calibrate(writer, path, available, new(2025, 5, 15));
            TestStore.Calibrate(writer, path, stored, new(2025, 5, 15));
        }
        // Both gages fall due 2026-05-15, so on 2026-06-15 they are a month past due; only their
        // status differs.
        var asOf = new DateOnly(2026, 6, 15);

        var excluded = Classify(path, "CAL-002", asOf);

        Assert.Equal(DueBucket.OverdueBeyondGrace, Classify(path, "CAL-001", asOf).Bucket);
        // An excluded row keeps its status name and is marked as out of the due list.
        Assert.Equal((DueBucket.Excluded, "In storage", false), (excluded.Bucket, excluded.StatusName, excluded.IsInDueList));
    }

    [Fact]
    public void A_due_date_on_a_closed_day_moves_forward_past_weekends_and_closures()
    {
        var path = TestStore.CreateShop();
        var gage = Guid.NewGuid();
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            // Sunday (bit 0) and Saturday (bit 6) closed, and Monday 2026-06-22 a named closure.
            var calendar = writer.SaveShopCalendar(new ShopCalendarInput(Guid.NewGuid(), null, "Weekdays", 1 | 64, "forward", false,
                [new ShopClosureInput(new DateOnly(2026, 6, 22), "Plant shutdown")]), TestStore.Actor);
            // The gage points to the calendar by the revision id the calendar save returned.
            writer.SaveGage(TestStore.Gage(gage, "CAL-001", new(2024, 1, 2), calendarRevisionId: calendar.RevisionId), TestStore.Actor);
            // Twelve months on is Saturday 2026-06-20.
            TestStore.Calibrate(writer, path, gage, new(2025, 6, 20));
        }

        // Saturday 2026-06-20 moves forward past closed Sunday the 21st and the named closure on
        // Monday the 22nd to Tuesday the 23rd. As of the 23rd, the gage is DueToday.
        var row = Classify(path, "CAL-001", new(2026, 6, 23));

        Assert.Equal((DueBucket.DueToday, new DateOnly(2026, 6, 23)), (row.Bucket, row.DueDate));
    }
}
