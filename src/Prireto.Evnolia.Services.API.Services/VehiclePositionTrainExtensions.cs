using Prireto.Evnolia.Services.API.Domain.GTFS;
using Prireto.Integration.GTFS.DataAccess.Domain;

namespace Prireto.Evnolia.Services.API.Services;

public static class VehiclePositionTrainExtensions
{
    /// <summary>The tram's position; the light rail vehicles of its consist are added by the caller.</summary>
    public static TrainPosition ToTrain(this VehiclePosition thisItem) => new() { VehicleLabel = thisItem.VehicleLabel };
}
