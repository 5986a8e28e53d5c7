/*
 * Contract for generating AVMS XML files for a vehicle label into a working directory, real or
 * dummy, sync or async. Each call returns a Response holding an AvmsXmlFilesResult with next stop
 * information.
 */
using Prireto.Common.Core;

namespace Prireto.Evnolia.Services.API.Interfaces;

public interface IAvmsGeneratorServices
{
    Response<AvmsXmlFilesResult> GenerateAvmsXmlFilesByVehicleLabel(string vehicleLabel, string workingDir);
    Response<AvmsXmlFilesResult> GenerateDummyAvmsXmlFilesByVehicleLabel(string vehicleLabel, string workingDir);
    Task<Response<AvmsXmlFilesResult>> GenerateAvmsXmlFilesByVehicleLabelAsync(string vehicleLabel, string workingDir);
    Task<Response<AvmsXmlFilesResult>> GenerateDummyAvmsXmlFilesByVehicleLabelAsync(string vehicleLabel, string workingDir);
}
