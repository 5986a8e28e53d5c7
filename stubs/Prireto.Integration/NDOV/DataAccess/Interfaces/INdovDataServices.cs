// Stand-in for the maker's library Prireto.Integration.NDOV (not served by any registry): writing, cleaning and the vehicles' state of the NDOV data.
using Prireto.Integration.NDOV.Domain.API;

namespace Prireto.Integration.NDOV.DataAccess.Interfaces;

public interface INdovDataWriteServices
{
    /// <summary>Replaces the stored timetable by the rows of each table (values in the order of its KV1 fields) in one
    /// transaction; false, and nothing written, when not forced and the stored timetable has this version.</summary>
    Task<bool> SaveTimetableAsync(string version, IReadOnlyList<(string Table, string[] Fields, List<string[]> Rows)> tables, bool force);

    /// <summary>Adds the vehicle messages (KV6, values in the order of the fields, an empty value none) not stored yet in
    /// one transaction; the number added.</summary>
    Task<int> SaveVehicleMessagesAsync(string[] fields, IReadOnlyList<string[]> rows);
}

public interface INdovDataManagementServices
{
    /// <summary>Deletes the vehicle messages (KV6) recorded before the cutoff; the number deleted.</summary>
    Task<int> DeleteVehicleMessagesOlderThanAsync(DateTime cutoff);
}

public interface INdovDataStateServices
{
    /// <summary>The state of each vehicle with messages, or of the given vehicle only.</summary>
    Task<IList<NdovState>> LoadStatesAsync(int? vehicleNo = null);
}
