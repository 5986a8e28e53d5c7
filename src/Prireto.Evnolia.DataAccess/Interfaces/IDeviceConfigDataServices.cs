using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The stored device configurations; handed to the device config update and device info request tasks.</summary>
public interface IDeviceConfigDataServices
{
    /// <summary>Stores how an update plan went on a device, stamped now.</summary>
    void SaveDeviceUpdateResult(DeviceUpdateResult result);

    /// <summary>Stores the device's information, stamped now, in place of the one it gave before.</summary>
    void SaveDeviceInfo(string deviceId, string info);
}
