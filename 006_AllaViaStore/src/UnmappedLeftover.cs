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

[StoreTable("unmapped_leftover")]
public sealed record UnmappedLeftover : RegisterRow
{
    public required string SourceEntityType { get; init; }

    public required string SourceExternalKey { get; init; }

    public required string SourceFieldName { get; init; }

    /// <summary>
    /// The kind is required even when the raw value is null, so an absent source value still
    /// records its kind.
    /// </summary>
    public string? RawValue { get; init; }

    public required string RawValueKind { get; init; }
}
