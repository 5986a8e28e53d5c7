/*
 * Turns a list of stop-monitoring records from either a GTFS or an NDOV source into one MapData.
 * The vehicle coordinate comes from the first record only. Each record adds its stop name and
 * coordinate as a stop point, in input order and with duplicates kept.
 */
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Evnolia.Domain.AVMS;
using System.Collections.Generic;
using System.Linq;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public static class MapDataBuilder
{
    public static MapData? BuildUsingGtfs(IList<StopMonitoringDto> dtos)
    {
        // An empty list yields null rather than an empty MapData, so callers must handle null.
        if (dtos.Count <= 0)
        {
            return null;
        }

        MapData mapData = new()
        {
            VecCoordinate = BuildCoordinate(dtos.First().PositionLatitude, dtos.First().PositionLongitude)
        };

        foreach (var dto in dtos)
        {
            StopPoint stopPoint = new()
            {
                StopPointName = dto.StopName,
                StopCoordinate = BuildCoordinate(dto.StopLatitude, dto.StopLongitude)
            };

            mapData.StopPoint.Add(stopPoint);
        }

        return mapData;
    }

    public static MapData? BuildUsingNdov(IList<RawStopMonitoring> dtos)
    {
        if (dtos.Count <= 0)
        {
            return null;
        }

        // This keeps its initial value unless the first record has both a latitude and a
        // longitude.
        string vehicleCoordinate = "";
        RawStopMonitoring? vehicle = dtos.FirstOrDefault();

        if (vehicle is not null)
        {
            if (vehicle.PositionLatitude.HasValue)
            {
                if (vehicle.PositionLongitude.HasValue)
                {
                    vehicleCoordinate = BuildCoordinate(vehicle.PositionLatitude.Value, vehicle.PositionLongitude.Value);
                }
            }
        }

        MapData mapData = new()
        {
            VecCoordinate = vehicleCoordinate
        };

        foreach (var dto in dtos)
        {
            StopPoint stopPoint = new()
            {
                StopPointName = dto.StopName,
                StopCoordinate = BuildCoordinate(dto.StopLatitude, dto.StopLongitude)
            };

            mapData.StopPoint.Add(stopPoint);
        }

        return mapData;
    }

    /// <summary>
    /// Invariant formatting keeps a dot as the decimal separator, so the comma only splits the two
    /// values, e.g. 52.37 and 4.89 give "52.37,4.89".
    /// </summary>
    private static string BuildCoordinate(double latitude, double longitude) => FormattableString.Invariant($"{latitude},{longitude}");
}
