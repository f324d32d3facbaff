namespace AllaVia.Store;

public sealed partial class StoreWriter
{
    /// <summary>
    /// Saves a reviewed schedule change (configure, pause or resume) as a new gage revision that
    /// carries the reviewed schedule, as AppendCalibrationGageState carries every gage change. The
    /// change is reviewed again inside the write transaction, and its hash must equal the one the
    /// user reviewed. A retry of the same request returns the saved schedule. A resume also posts
    /// its reviewed due date.
    /// </summary>
    public ScheduleRevision ChangeSchedule(ScheduleChangeInput input, string reviewHash, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        using var tx = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(tx, actor);
        // The review hash covers the request id, so the first schedule row carrying it (later
        // revisions copy it forward) is this request's saved change.
        var rows = ReadRows<ScheduleRevision>(tx);
        var existing = rows.FirstOrDefault(row => row.ChangeRequestHash == reviewHash &&
            !rows.Any(prior => prior.RevisionId == row.SupersedesRevisionId && prior.ChangeRequestHash == reviewHash));
        if (existing is not null) return existing;
        var review = StoreReader.ReviewScheduleChange(connection, input);
        if (review.ReviewHash != reviewHash)
            throw new InvalidStoreCommandException("The schedule, its calendar or the gage changed after review. Review the change again; nothing was saved.");
        var gage = ReadCurrentRows<GageRevision>(tx).Single(row => row.RevisionId == review.Before.GageRevisionId);
        var action = StoreSchema.InsertAction(connection, tx, actor, "schedule." + input.Kind, "1", null, "accepted",
            input.Reason.Trim(), input.RequestId.ToString("D"));
        AppendCalibrationGageState(tx, action, gage, null, review.Before.Today, input.Reason.Trim(), null, null, true,
            "schedule_resume", review.Schedule with { ChangeRequestHash = reviewHash },
            input.Kind == "resume" && review.DueDate is not null, review.DueDate);
        var next = ReadCurrentRows<ScheduleRevision>(tx).Single(row => row.SupersedesRevisionId == review.Schedule.RevisionId);
        CommitDomainCommand(tx);
        return next;
    }
}
