/*
 * Combines a route DTO, a stop DTO, connection routes and service alerts into one AvmsParser
 * object. The constructor only stores its four inputs; Build then maps the route and stop into new
 * Route and Stop objects and passes both lists through by reference, so the result shares them
 * with the caller. Each call to Build creates fresh Route and Stop objects.
 */
using System.Collections.Generic;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Domain;
using Prireto.Integration.GTFS.Domain.API;

namespace Prireto.Evnolia.Services.API.Services.AppCode.Builder
{
    public class AvmsParserBuilder
    {
        private readonly RouteDto _route;

        private readonly StopDto _stop;

        private readonly IList<ConnectionRoute> _connectionRoutes;

        private readonly IList<ServiceAlert> _serviceAlerts;

        public AvmsParserBuilder(RouteDto route, StopDto stop, IList<ConnectionRoute> connectionRoutes, IList<ServiceAlert> serviceAlerts)
        {
            // No null checks are made here; a null route or stop only throws
            // NullReferenceException when Build reads its fields.
            _route = route;
            _stop = stop;
            _connectionRoutes = connectionRoutes;
            _serviceAlerts = serviceAlerts;
        }

        public AvmsParser Build()
        {
            // Service alerts are exposed as Detour, and the stop becomes MapData.
            AvmsParser avmsParser = new AvmsParser()
            {
                ConnectionRoutes = _connectionRoutes,
                Detour = _serviceAlerts,
                Route = BuildRoute(),
                MapData = BuildStop()
            };

            return avmsParser;
        }

        private Route BuildRoute()
        {
            // RouteType is parsed from the DTO's string into the RouteType enum and stored as its
            // integer value; other fields are copied unchanged.
            Route route = new Route()
            {
                RouteId = _route.Id,
                AgencyId = _route.AgencyId,
                RouteShortName = _route.ShortName,
                RouteLongName = _route.LongName,
                RouteDesc = _route.Description,
                RouteType = (int) Prireto.Common.Core.Utils.TypeConverter.StringToEnum<Prireto.Integration.GTFS.Entities.Enumerations.RouteType>(_route.Type),
                RouteUrl = _route.Url,
                RouteColor = _route.Color,
                RouteTextColor = _route.TextColor,
            };

            return route;
        }

        private Stop BuildStop()
        {
            // WheelchairBoarding is converted through ToInteger with argument 0; the remaining
            // fields copy across directly.
            Stop stop = new Stop()
            {
                StopId = _stop.Id,
                StopCode = _stop.Code,
                StopName = _stop.Name,
                StopDesc = _stop.Description,
                StopLat = _stop.Latitude,
                StopLon = _stop.Longitude,
                ZoneId = _stop.Zone,
                StopUrl = _stop.Url,
                LocationType = _stop.LocationType,
                ParentStation = _stop.ParentStation,
                StopTimezone = _stop.Timezone,
                WheelchairBoarding = _stop.WheelchairBoarding.ToInteger(0),
                LevelId = _stop.LevelId,
                PlatformCode = _stop.PlatformCode,
            };

            return stop;
        }
    }
}
