// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the NDOV feed services and settings.
using Prireto.Integration.NDOV.Domain;

namespace Prireto.Integration.NDOV.Interfaces;

public interface INdovServices
{
    /// <summary>The timetable feed as served at <see cref="NdovServicesSettings.TimetableUrl"/>.</summary>
    Task<byte[]> DownloadTimetableAsync();

    /// <summary>The KV6 messages as served at <see cref="NdovServicesSettings.Kv6FeedUrl"/>.</summary>
    Task<string> DownloadVehicleMessagesAsync();
}

public interface INdovServicesSettingsProvider
{
    NdovServicesSettings Get();
}
