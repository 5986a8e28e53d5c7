namespace Prireto.Evnolia.DataAccess.Interfaces;

/// <summary>The stored device configurations; handed to the device config update and device info request tasks.</summary>
public interface IDeviceConfigDataServices
{
}
