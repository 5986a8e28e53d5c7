using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Config;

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

    public void SaveDeviceUpdateResult(DeviceUpdateResult result)
    {
        using var context = _dataContextFactory.Create();
        result.ExecutedAt = DateTime.UtcNow;
        context.DeviceUpdateResults.Add(result);
        context.SaveChanges();
    }

    public void SaveDeviceInfo(string deviceId, string info)
    {
        using var context = _dataContextFactory.Create();
        var entity = context.DeviceInfos.Find(deviceId);
        if (entity == null)
        {
            entity = new DeviceInfo { DeviceId = deviceId };
            context.DeviceInfos.Add(entity);
        }

        entity.Info = info;
        entity.RequestedAt = DateTime.UtcNow;
        context.SaveChanges();
    }
}
