using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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

/// <summary>
/// Each row ties one gage's label contents to a payload version, so reprinting can reproduce
/// exactly what was encoded.
/// </summary>
[StoreTable("label_payload_revision")]
public sealed record LabelPayloadRevision : RegisterRow
{
    [StoreReference("gage_identity", "gage_uuid")]
    public Guid GageUuid { get; init; }

    public int PayloadVersion { get; init; }

    public required string Symbology { get; init; }

    public required string EncodedValue { get; init; }

    /// <summary>
    /// Null means the label shows no due date or gage id.
    /// </summary>
    public DateOnly? DisplayedDueDate { get; init; }

    public string? DisplayedHumanGageId { get; init; }
}
