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

public static class ReminderAdministration
{
    /// <summary>
    /// Viewer or disabled accounts are always refused. A null account passes those two checks, so
    /// open mode without an "owners" rule allows it; otherwise CanAdminister decides.
    /// </summary>
    public static bool Allowed(AccessStateView state, AccessAccountView? account) =>
        account?.Role is not "Viewer" && account?.Disabled is not true &&
            (state.Mode == "open" && (!state.Configured ||
                state.BusinessRules.Administration != "owners") ||
                state.BusinessRules.CanAdminister(account, state.Mode));
}
