// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the vehicles' state from their KV6 messages.
using Prireto.Integration.GTFS.DataAccess.PostgreSQL;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.PostgreSQL.Interfaces;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Integration.NDOV.Interfaces;

namespace Prireto.Integration.NDOV.DataAccess.PostgreSQL.Services;

/// <summary>A vehicle's state is the type of its latest message; it was last online at its latest message other than
/// END and last offline at its latest END, both in the time zone of the settings.</summary>
public class NdovDataStateServices : INdovDataStateServices
{
    private readonly INdovDataContextFactory _contextFactory;
    private readonly INdovServicesSettingsProvider _settingsProvider;

    public NdovDataStateServices(INdovDataContextFactory contextFactory, INdovServicesSettingsProvider settingsProvider)
    {
        _contextFactory = contextFactory;
        _settingsProvider = settingsProvider;
    }

    public async Task<IList<NdovState>> LoadStatesAsync(int? vehicleNo = null)
    {
        await using var context = await _contextFactory.CreateAsync();
        return await context.ReadAsync(
            $"""
             SELECT vehicle_number, (array_agg(message_type ORDER BY recorded_at DESC))[1],
                    max(recorded_at) FILTER (WHERE message_type <> 'END') AT TIME ZONE $1,
                    max(recorded_at) FILTER (WHERE message_type = 'END') AT TIME ZONE $1
             FROM ndov.vehicle_messages {(vehicleNo is null ? "" : "WHERE vehicle_number = $2")}
             GROUP BY vehicle_number ORDER BY vehicle_number
             """,
            r => new NdovState { VehicleNo = r.GetInt32(0), State = r.GetString(1), LastOnline = r.Get<DateTime>(2), LastOffline = r.Get<DateTime>(3) },
            vehicleNo is null ? [_settingsProvider.Get().TimeZoneInfo] : [_settingsProvider.Get().TimeZoneInfo, vehicleNo]);
    }
}
