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
/// Minimum and Maximum may be read from strings such as "0.25" and are written as strings. Missing
/// either makes deserialization throw; the other fields may be absent.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString)]
public sealed record RestrictedUseInput([property: JsonRequired] decimal Minimum, [property: JsonRequired] decimal Maximum, string? Unit, string? Conditions, string? Verification);
