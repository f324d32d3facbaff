using System.Globalization;
using System.Reflection;

namespace AllaVia.Store;

public sealed record StoreAction(
    string CommandId,
    string CommandType,
    string CommandVersion,
    DateTimeOffset OccurredAtUtc,
    string ActorWindowsSid,
    string ActorDisplayName,
    string MachineName,
    string? ImportBatchId,
    string Outcome,
    string? Reason,
    string CorrelationId,
    string? ActorAccountRevisionId = null);

/// <summary>
/// Each type must be read back in the same form ToDatabase writes it, or stored rows stop
/// round-tripping.
/// </summary>
internal static class StoreValues
{
    internal static object? ToDatabase(PropertyInfo property, object? value)
    {
        if (value is null)
        {
            return DBNull.Value;
        }
        var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (propertyType == typeof(bool))
        {
            // Booleans are stored as integer 1 or 0; on reading, any nonzero value is true.
            return (bool)value ? 1L : 0L;
        }
        if (propertyType == typeof(int) || propertyType == typeof(long))
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        if (propertyType.IsEnum)
        {
            // Enums are stored by member name unless StoreAsInteger is present. Renaming a member
            // therefore breaks rows stored by name.
            return property.GetCustomAttribute<StoreAsIntegerAttribute>() is null
                ? value.ToString()
                : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        return value switch
        {
            Guid guid => guid.ToString("D"),
            DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DateTimeOffset timestamp => timestamp.ToString("O", CultureInfo.InvariantCulture),
            decimal amount => amount.ToString(CultureInfo.InvariantCulture),
            _ => value
        };
    }

    internal static object? FromDatabase(PropertyInfo property, object value)
    {
        if (value is DBNull)
        {
            return null;
        }
        var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (propertyType == typeof(string))
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        if (propertyType == typeof(byte[]))
        {
            return (byte[])value;
        }
        if (propertyType == typeof(bool))
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0L;
        }
        if (propertyType == typeof(int))
        {
            // Throws OverflowException if the stored integer is outside the Int32 range.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }
        if (propertyType == typeof(long))
        {
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }
        if (propertyType == typeof(decimal))
        {
            // NumberStyles.Float also accepts exponent text, such as "1E-2" for 0.01.
            return decimal.Parse(
                Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
                NumberStyles.Float,
                CultureInfo.InvariantCulture);
        }
        if (propertyType == typeof(Guid))
        {
            return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!);
        }
        if (propertyType == typeof(DateOnly))
        {
            return DateOnly.ParseExact(
                Convert.ToString(value, CultureInfo.InvariantCulture)!,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture);
        }
        if (propertyType == typeof(DateTimeOffset))
        {
            return DateTimeOffset.Parse(
                Convert.ToString(value, CultureInfo.InvariantCulture)!,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind);
        }
        if (propertyType.IsEnum)
        {
            return property.GetCustomAttribute<StoreAsIntegerAttribute>() is null
                ? Enum.Parse(propertyType, Convert.ToString(value, CultureInfo.InvariantCulture)!)
                : Enum.ToObject(propertyType, Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }
        // Any type passed through unchanged by ToDatabase needs its own branch above, or reading
        // it back fails here.
        throw new InvalidOperationException($"Unsupported stored property type {property.PropertyType}.");
    }
}
