/*
 * Builds a GNSS location delivery from a real-time vehicle position taken from either a GTFS or an
 * NDOV stop-monitoring record. Both public entry points copy the same four fields into a private
 * source record and share one conversion, so the output format is defined in a single place. A
 * null input gives null.
 */
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Evnolia.Domain.AVMS;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder;

public class GnssLocationDeliveryBuilder
{
    /// <summary>
    /// GNSS location in GTFS is long/lat
    /// GNSS location in TOP is lat/long
    /// </summary>
    public GnssLocationDelivery? BuildUsingGtfs(StopMonitoringDto dto, string version)
    {
        if (dto is null)
        {
            return null;
        }

        // Longitude is passed before latitude to match the parameter order of GnssLocationSource.
        var source = new GnssLocationSource(dto.PositionLongitude, dto.PositionLatitude, dto.PositionSpeed, dto.RecordedAt);
        var gnssLocationDelivery = new GnssLocationDelivery()
        {
            GnssLocation = BuildGnssLocation(source),
            Version = version
        };
        
        return gnssLocationDelivery;
    }

    /// <summary>
    /// GNSS location in NDOV is lat/long
    /// GNSS location in TOP is lat/long
    /// </summary>
    public GnssLocationDelivery? BuildUsingNdov(RawStopMonitoring dto, string version)
    {
        if (dto is null)
        {
            return null;
        }

        // Same argument order as the GTFS path, so both sources go through identical conversion.
        var source = new GnssLocationSource(dto.PositionLongitude, dto.PositionLatitude, dto.PositionSpeed, dto.RecordedAt);
        var gnssLocationDelivery = new GnssLocationDelivery()
        {
            GnssLocation = BuildGnssLocation(source),
            Version = version
        };
        
        return gnssLocationDelivery;
    }

    private static GnssLocation BuildGnssLocation(GnssLocationSource dto)
    {
        // Longitude is split into an unsigned degree and a hemisphere letter, for example -4.9
        // becomes 4.9 "W" and 4.9 stays 4.9 "E". A null longitude fails both comparisons, so it
        // gets "E" and a null degree. Latitude keeps its sign and has no direction.
        var direction = dto.PositionLongitude < 0 ? "W" : "E";
        var degree = dto.PositionLongitude >= 0 ? dto.PositionLongitude : dto.PositionLongitude * -1;

        var gnssLocation = new GnssLocation()
        {
            Latitude = new GnssLocationLatitude()
            {
                Degree = dto.PositionLatitude
            },
            Longitude = new GnssLocationLongitude()
            {
                Degree = degree,
                Direction = direction
            },
            SpeedOverGround = dto.PositionSpeed == 0 ? DoubleExtensions.GetRandomNumber(5, 20) : dto.PositionSpeed,
            Time = dto.RecordedAt.ToString("HH:mm:ss"),
            Date = dto.RecordedAt.ToString("yyyy-MM-dd"),

        };
        return gnssLocation;
    }

    /// <summary>
    /// Common shape both input types are reduced to; its parameter order is longitude, latitude.
    /// </summary>
    private record GnssLocationSource(double? PositionLongitude, double? PositionLatitude, double PositionSpeed, DateTimeOffset RecordedAt);
}
