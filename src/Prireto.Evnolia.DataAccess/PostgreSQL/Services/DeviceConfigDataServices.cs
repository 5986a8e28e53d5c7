using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The device configuration schema (the device update plans), handed to the device config update and device info
/// request tasks; it reaches the schema through its data context factory.
/// </summary>
public class DeviceConfigDataServices : IDeviceConfigDataServices
{
    private readonly IDeviceConfigDataContextFactory _dataContextFactory;

    public DeviceConfigDataServices(IDeviceConfigDataContextFactory dataContextFactory)
    {
        _dataContextFactory = dataContextFactory;
    }
}
