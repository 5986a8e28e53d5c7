using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.AppCode;

/// <summary>
/// Stores every DateTime as UTC in a <c>timestamp with time zone</c> column: local times are converted, times of
/// unspecified kind are taken as UTC; read back as UTC.
/// </summary>
public class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
{
    public UtcDateTimeConverter()
        : base(value => ToUtc(value), value => DateTime.SpecifyKind(value, DateTimeKind.Utc))
    {
    }

    public static DateTime ToUtc(DateTime value)
    {
        // An unspecified kind is relabelled as UTC, not shifted. For example, 10:00 unspecified is
        // stored as 10:00 UTC, but 10:00 local at UTC+2 becomes 08:00 UTC.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
        };
    }
}
