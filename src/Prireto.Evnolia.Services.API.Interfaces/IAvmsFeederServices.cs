/*
 * Contract for pushing AVMS device task data over given VPN connections, with an optional string
 * map and cancellation, plus a config check.
 */
using Prireto.Integration.Fortigate.Domain;
using Prireto.Evnolia.Services.API.Domain;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IAvmsFeederServices
{
    bool IsDynamicFeederConfig();
    Task PushAsync(IList<AvmsDeviceTaskData> avmsTaskDataList, IList<VPNConnection> connections, IDictionary<string, string>? lrvList, CancellationToken cancellationToken);
}
