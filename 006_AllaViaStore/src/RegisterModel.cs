using System.Text.Json;

namespace AllaVia.Store;

internal static class RegisterModel
{
    internal static IEnumerable<(Type RegisterLane, RegisterRow Row)> EnumerateRows(RegisterSnapshot snapshot)
    {
        foreach (var property in typeof(RegisterSnapshot).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Non-collection properties are skipped, but a string is IEnumerable, so a public
            // string property would reach the row check and throw.
            if (property.GetValue(snapshot) is not System.Collections.IEnumerable values)
                continue;

            foreach (var value in values)
            {
                // This throws lazily, after earlier rows have already been yielded.
                if (value is not RegisterRow row)
                    throw new InvalidStoreCommandException($"Snapshot property {property.Name} is not a register-row collection.");
                // The lane is the row's runtime type, not the collection's declared element type.
                yield return (row.GetType(), row);
            }
        }
    }
}

/// <summary>Inputs for <c>usage-record</c>.</summary>
/// <remarks>Decimal strings remain exact strings at the Store boundary.</remarks>
public sealed record UsageInput(
    Guid RequestId,
    Guid GageUuid,
    string ExpectedRevisionId,
    string Kind,
    string? Reading = null,
    string? Reason = null,
    bool? Enabled = null,
    string? Unit = null,
    string? Limit = null,
    string? CountingRule = null,
    string? Enforcement = null,
    string? OldMeterFinal = null,
    string? CalibrationRevisionId = null);

/// <summary>Finalizer material for open-use completion.</summary>
public sealed record UsageCompletionInput(
    string ExpectedRevisionId,
    string Reading);
