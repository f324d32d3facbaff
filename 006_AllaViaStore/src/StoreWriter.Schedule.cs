namespace AllaVia.Store;

public sealed partial class StoreWriter
{
    /// <summary>
    /// Saves a reviewed schedule change (configure, pause or resume) as a new schedule revision.
    /// The change is reviewed again inside the write transaction, and its hash must equal the one
    /// the user reviewed. A retry of the same request returns the saved revision. A resume also
    /// posts its reviewed due date.
    /// </summary>
    public ScheduleRevision ChangeSchedule(ScheduleChangeInput input, string reviewHash, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        using var tx = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(tx, actor);
        var revisionId = "schedule-change:" + input.RequestId.ToString("D");
        var existing = ReadRows<ScheduleRevision>(tx).SingleOrDefault(row => row.RevisionId == revisionId);
        if (existing is not null)
        {
            if (existing.ChangeRequestHash != reviewHash)
                throw new InvalidStoreCommandException("This schedule request was already used for a different change.");
            return existing;
        }
        var review = StoreReader.ReviewScheduleChange(connection, input);
        if (review.ReviewHash != reviewHash)
            throw new InvalidStoreCommandException("The schedule, its calendar or the gage changed after review. Review the change again; nothing was saved.");
        var current = ReadCurrentRows<ScheduleRevision>(tx).Single(row => row.GageRevisionId == review.Before.GageRevisionId);
        var action = StoreSchema.InsertAction(connection, tx, actor, "schedule." + input.Kind, "1", null, "accepted",
            input.Reason.Trim(), input.RequestId.ToString("D"));
        var next = review.Schedule with
        {
            RevisionId = revisionId,
            ExternalKey = current.ExternalKey + ":" + revisionId,
            SupersedesRevisionId = current.RevisionId,
            ChangeRequestHash = reviewHash
        };
        InsertValidatedRow(tx, action, next);
        InsertActionTarget(tx, action, nameof(ScheduleRevision), next.EntityId, next.RevisionId);
        if (input.Kind == "resume" && review.DueDate is { } due)
        {
            var previousDue = ReadCurrentRows<PostedDueDate>(tx)
                .Where(row => row.GageRevisionId == review.Before.GageRevisionId)
                .OrderByDescending(row => row.PostedOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            InsertValidatedRow(tx, action, new PostedDueDate
            {
                RevisionId = revisionId + ":due",
                EntityId = previousDue?.EntityId ?? "posted-due:" + input.GageUuid.ToString("D"),
                ExternalKey = revisionId + ":due",
                SupersedesRevisionId = previousDue?.RevisionId,
                GageRevisionId = review.Before.GageRevisionId,
                ScheduleRevisionId = next.RevisionId,
                LocalDueDate = due,
                PostedOn = review.Before.Today,
                Provenance = "schedule_resume",
                SourceNote = input.Reason.Trim()
            });
        }
        CommitDomainCommand(tx);
        return next;
    }
}
