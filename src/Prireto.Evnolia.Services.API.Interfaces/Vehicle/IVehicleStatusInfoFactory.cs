/*
 * Contract that hands out a build session for assembling vehicle status records.
 */
namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleStatusInfoFactory
{
    IVehicleStatusInfoBuildSession CreateSession();
}
