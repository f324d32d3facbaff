using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>What to include in a gage register and printed label run: a
/// scope, a single gage, a status/assignment/storage filter or a hand-picked
/// <see cref="Selection"/>.</summary>
public sealed record GageInventoryOptions(
    string Scope = "live",
    string? GageId = null,
    string? Status = null,
    string? Assignment = null,
    string? StorageLocation = null,
    IReadOnlyList<GageLabelSelection>? Selection = null);

/// <summary>One morning's gage register: the rows plus how late each calibration
/// is and a description of what was asked for.</summary>
public sealed record GageInventorySnapshot(
    ShopRevision Shop,
    DateOnly AsOf,
    string FilterDescription,
    IReadOnlyList<GageRegisterRow> Rows)
{
    /// <summary>Calendar days overdue, per gage.</summary>
    public IReadOnlyDictionary<Guid, int> DaysOverdue { get; init; } = new Dictionary<Guid, int>();
}
