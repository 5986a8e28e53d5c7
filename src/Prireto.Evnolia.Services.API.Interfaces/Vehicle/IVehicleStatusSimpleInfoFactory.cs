/*
 * Declares the factory that creates build sessions for simple vehicle status information.
 */
namespace Prireto.Evnolia.Services.API.Interfaces.Vehicle;

public interface IVehicleStatusSimpleInfoFactory
{
    IVehicleStatusSimpleInfoBuildSession CreateSession();
}
