/*
 * Carries the backup data for the sidecar: a banner with its visibility, message, destination,
 * last success and last error, nested inside the full backup status and settings.
 */
using AllaVia.Due;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed record BackupBannerDto(
    bool Visible,
    string Message,
    string Destination,
    DateTimeOffset? LastSuccessUtc,
    string LastError);

internal sealed record BackupStateDto(
    BackupStatus Status,
    BackupBannerDto Banner,
    string ConfiguredDestination,
    bool AutomaticEnabled,
    string StatusFilePath,
    string DailyTime,
    int RetentionCount,
    string ConfiguredSourcePath,
    bool AppliesToCurrentStore);
