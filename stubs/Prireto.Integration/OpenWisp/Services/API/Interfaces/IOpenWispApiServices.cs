// Stand-in for the maker's library Prireto.Integration.OpenWisp (not served by any registry).
using Prireto.Common.Core;
using Prireto.Integration.OpenWisp.Services.API.Domain;

namespace Prireto.Integration.OpenWisp.Services.API.Interfaces;

public interface IOpenWispApiServices
{
    Task<Response<OpenWispDeviceListResult>> GetDevicesAsync();
}
