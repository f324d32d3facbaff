namespace AllaVia.Store;

public sealed record BackupStatus
{
    public DateTimeOffset? LastAttemptUtc { get; init; }
    public DateTimeOffset? LastSuccessUtc { get; init; }
    public string? LastSuccessDestination { get; init; }
    public DateTimeOffset? AutomaticEnabledAtUtc { get; init; }
    public DateTimeOffset? NextScheduledUtc { get; init; }
    public string? Destination { get; init; }
    public string? LastError { get; init; }
    public int ConsecutiveFailureCount { get; init; }
    public string? PendingLocalPath { get; init; }
    public string? LastPublishedFilename { get; init; }
    public IReadOnlyDictionary<string, int>? LastCounts { get; init; } = new Dictionary<string, int>();
    public string? LastSha256 { get; init; }
    public bool AutomaticBackupEnabled { get; init; }
    public bool AttemptInProgress { get; init; }

    public bool RequiresPersistentBanner(DateTimeOffset nowUtc)
    {
        // With automatic backup off, no failure count or age raises the banner.
        if (!AutomaticBackupEnabled)
        {
            return false;
        }

        // Three failures in a row raise the banner even after a recent success.
        if (ConsecutiveFailureCount >= 3)
        {
            return true;
        }

        // With no success yet, the 72-hour clock starts at AutomaticEnabledAtUtc; enabled 80 hours
        // ago and never succeeded, the banner shows.
        DateTimeOffset? reference = LastSuccessUtc ?? AutomaticEnabledAtUtc;
        // If neither time is set, only the failure count can raise the banner.
        return reference is not null && nowUtc - reference.Value >= TimeSpan.FromHours(72);
    }
}

public sealed record BackupPublishRequest
{
    public required string SourcePath { get; init; }
    public required string DestinationDirectory { get; init; }
    public required string LocalStateDirectory { get; init; }
    public required string StatusFilePath { get; init; }
    public required string ShopName { get; init; }
    public required ActorSnapshot Actor { get; init; }
    public string MachineName { get; init; } = Environment.MachineName;
    /// <summary>
    /// Set when the request is created, not when the backup runs.
    /// </summary>
    public DateTimeOffset AttemptUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AutomaticEnabledAtUtc { get; init; }
    public DateTimeOffset? NextScheduledUtc { get; init; }
    public bool AutomaticBackupEnabled { get; init; }
    public int RetentionCount { get; init; } = 14;
}

public sealed record BackupPublishResult(
    bool Succeeded,
    string? PublishedPath,
    string? Sha256,
    IReadOnlyDictionary<string, int>? Counts,
    string? Error,
    string? PendingLocalPath,
    BackupStatus Status,
    bool StatusPersisted);
