// Stand-in for the maker's library Prireto.Integration.MQTT (not served by any registry): data management services.
namespace Prireto.Integration.MQTT.DataAccess.Interfaces;

public interface IMqttDataManagementServices
{
    /// <summary>Deletes the stored messages and the closed online periods older than <paramref name="cutoff"/>; gives how many of each.</summary>
    Task<(int Messages, int OnlinePeriods)> DeleteOlderThanAsync(DateTime cutoff, CancellationToken cancellationToken);
}
