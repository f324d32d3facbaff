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

/// <summary>
/// A warning needs a code and message; both affected fields may be null.
/// </summary>
[StoreTable("import_warning")]
public sealed record ImportWarning : RegisterRow
{
    public required string Code { get; init; }

    public required string Message { get; init; }

    public string? AffectedEntityType { get; init; }

    public string? AffectedExternalKey { get; init; }
}
