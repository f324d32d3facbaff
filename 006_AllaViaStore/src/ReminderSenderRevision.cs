using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;
using static System.Console;
namespace AllaVia.Store;

[StoreTable("reminder_sender_revision"), StoreIntroducedIn(22)]
public sealed record ReminderSenderRevision : RegisterRow
{
    public required string SenderId { get; init; }

    public required string MachineName { get; init; }

    public required string WindowsUserId { get; init; }

    /// <summary>
    /// Null leaves the sender linked to no account.
    /// </summary>
    public string? AuthorizedAccountEntityId { get; init; }

    public required string AccessMode { get; init; }

    /// <summary>
    /// Enabled defaults to false and RecordedAtUtc to default(DateTimeOffset) when a row is built
    /// without them.
    /// </summary>
    public bool Enabled { get; init; }

    public DateTimeOffset RecordedAtUtc { get; init; }
}
