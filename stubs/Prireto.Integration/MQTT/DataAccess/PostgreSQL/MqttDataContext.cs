// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): the EF Core context of the mqtt schema.
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Prireto.Integration.MQTT.DataAccess.Domain;
using Prireto.Integration.MQTT.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.MQTT.DataAccess.PostgreSQL;

/// <summary>
/// The <c>mqtt</c> schema (tables from Schema/mqtt.sql): stored messages, latest heartbeats and alerts, online
/// periods, device service statuses and versions. Columns are the snake_case names of the properties; DateTimes are
/// kept in UTC.
/// </summary>
public class MqttDataContext : DbContext, IMqttDataContext
{
    public const string Schema = "mqtt";

    /// <summary>The shadow key of a stored message.</summary>
    public const string MessageId = "Id";

    public MqttDataContext(DbContextOptions<MqttDataContext> options) : base(options)
    {
    }

    public DbSet<MqttMessageDto> Messages => Set<MqttMessageDto>();
    public DbSet<LatestHeartbeatRecord> LatestHeartbeatRecords => Set<LatestHeartbeatRecord>();
    public DbSet<LatestAlertRecord> LatestAlerts => Set<LatestAlertRecord>();
    public DbSet<OnlinePeriodRecord> OnlinePeriods => Set<OnlinePeriodRecord>();
    public DbSet<DeviceServiceStatusRecord> DeviceServiceStatuses => Set<DeviceServiceStatusRecord>();
    public DbSet<DeviceVersionRecord> DeviceVersions => Set<DeviceVersionRecord>();

    IQueryable<MqttMessageDto> IMqttDataContext.MqttMessages => Messages;

    IQueryable<LatestHeartbeatDto> IMqttDataContext.LatestHeartbeats =>
        LatestHeartbeatRecords.Select(x => new LatestHeartbeatDto { VehicleId = x.VehicleId, LastUpdate = x.LastUpdate });

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcConverter>();
        configurationBuilder.Properties<DateTimeOffset>().HaveConversion<UtcOffsetConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasDefaultSchema(Schema);

        modelBuilder.Entity<MqttMessageDto>(entity =>
        {
            entity.ToTable("mqtt_messages");
            entity.Property<long>(MessageId).UseIdentityByDefaultColumn();
            entity.HasKey(MessageId);
        });
        modelBuilder.Entity<LatestHeartbeatRecord>(entity =>
        {
            entity.ToTable("latest_heartbeats");
            entity.HasKey(x => x.Topic);
            entity.Ignore(x => x.Retain);
            entity.Ignore(x => x.IsValidTopic);
        });
        modelBuilder.Entity<LatestAlertRecord>(entity =>
        {
            entity.ToTable("latest_alerts");
            entity.HasKey(x => x.Topic);
            entity.Ignore(x => x.Retain);
            entity.Ignore(x => x.IsValidTopic);
        });
        modelBuilder.Entity<OnlinePeriodRecord>(entity =>
        {
            entity.ToTable("online_periods");
            entity.HasKey(x => x.Id);
        });
        modelBuilder.Entity<DeviceServiceStatusRecord>(entity =>
        {
            entity.ToTable("device_service_statuses");
            entity.HasKey(x => new { x.VehicleId, x.UnitTokenId, x.ServiceName });
        });
        modelBuilder.Entity<DeviceVersionRecord>(entity =>
        {
            entity.ToTable("device_versions");
            entity.HasKey(x => new { x.VehicleId, x.UnitTokenId, x.ComponentName });
        });

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                property.SetColumnName(ToSnakeCase(property.Name));
            }
        }
    }

    /// <summary><c>XtrTopicPart1</c> becomes <c>xtr_topic_part1</c>.</summary>
    public static string ToSnakeCase(string name)
    {
        var builder = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            var current = name[i];
            if (char.IsUpper(current))
            {
                if (i > 0 && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])))
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(current));
            }
            else
            {
                builder.Append(current);
            }
        }

        return builder.ToString();
    }

    /// <summary>A DateTime of any kind as UTC; local times are converted, unspecified ones taken as UTC.</summary>
    public static DateTime ToUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    private class UtcConverter() : ValueConverter<DateTime, DateTime>(
        value => ToUtc(value), value => DateTime.SpecifyKind(value, DateTimeKind.Utc));

    private class UtcOffsetConverter() : ValueConverter<DateTimeOffset, DateTimeOffset>(
        value => value.ToUniversalTime(), value => value);
}
