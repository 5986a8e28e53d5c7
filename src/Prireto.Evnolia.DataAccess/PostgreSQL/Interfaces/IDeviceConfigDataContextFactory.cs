namespace Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;

/// <summary>Creates the data context of the device configuration schema.</summary>
public interface IDeviceConfigDataContextFactory
{
    /// <summary>A new context on its own connection; the caller disposes it.</summary>
    DeviceConfigDataContext Create();
}
