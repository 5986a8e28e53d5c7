// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): the NDOV feed services and settings.
using Prireto.Integration.NDOV.Domain;

namespace Prireto.Integration.NDOV.Interfaces;

public interface INdovServices
{
    /// <summary>The timetable feed as served at <see cref="NdovServicesSettings.TimetableUrl"/>.</summary>
    Task<byte[]> DownloadTimetableAsync();
}

public interface INdovServicesSettingsProvider
{
    NdovServicesSettings Get();
}
