namespace AllaVia.Sidecar;

/// <summary>One reminder delivery status entry.</summary>
internal sealed record DueEmailAttempt(string Id, string Day, string Recipient, string MessageId, string Outcome, string Detail, DateTimeOffset AtUtc);

/// <summary>Delivery status journal for due reminder mail attempts.</summary>
internal sealed record DueEmailHistory(string? LastProblem, IReadOnlyList<DueEmailAttempt> Attempts);
