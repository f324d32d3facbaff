using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.Store;

namespace AllaVia.Sidecar;

/// <summary>
/// Raw reminder settings; Validate checks their ranges and returns a copy with a trimmed host and
/// normalized, de-duplicated addresses.
/// </summary>
internal sealed record DueEmailSettings(
    string Host,
    int Port,
    string Security,
    string From,
    string? Username,
    string? Password,
    string[] Recipients,
    string DailyTime,
    int HorizonDays,
    bool IncludeOverdue);

internal sealed record DueEmailConfiguration(
    string Source,
    string ShopEntityId,
    string SenderId,
    string DesignationRevision,
    string StateRoot,
    string HelperPath,
    DueEmailSettings Settings,
    bool Enabled);
