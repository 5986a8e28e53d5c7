/*
 * Serves the NDOV transit read API and the timetable import by delegating to injected data and
 * provider services, and holds no state of its own beyond those references. Most reads pass the
 * current lexicon rules into the data layer. Stop lists are handed to the stop property provider,
 * which returns the list the caller receives. Raw stop-monitoring rows are projected into two
 * smaller shapes. A successful timetable import is followed by a refresh of the GTFS static store.
 */
using Prireto.Common.Core;
using Prireto.Common.Core.Extensions;
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.Domain;
using Prireto.Integration.NDOV.DataAccess.Extensions;
using Prireto.Integration.NDOV.DataAccess.Interfaces;
using Prireto.Integration.NDOV.DataAccess.Tasks;
using Prireto.Integration.NDOV.Domain.API;
using Prireto.Integration.NDOV.Interfaces;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.Services.API.Interfaces;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services
{
    public class NdovApiServices : INdovApiServices
    {
        private INdovServices Services;
        private INdovDataReadServices DataReadServices;
        private INdovDataWriteServices DataWriteServices;
        /// <summary>
        /// Rules is read from this provider on every call rather than copied here, so each read and
        /// each store refresh gets the provider's current value.
        /// </summary>
        private ILexiconMapProvider LexiconMapProvider;
        private IStopPropertyProvider StopPropertyProvider;
        private IGtfsStaticStore GtfsStaticStore;
        private ILoggerFactory LoggerFactory;

        public NdovApiServices(
            INdovServices services,
            INdovDataReadServices dataReadServices,
            INdovDataWriteServices dataWriteServices,
            ILexiconMapProvider lexiconMapProvider,
            IStopPropertyProvider stopPropertyProvider,
            IGtfsStaticStore gtfsStaticStore,
            ILoggerFactory loggerFactory
            )
        {
            Services = services;
            DataReadServices = dataReadServices;
            DataWriteServices = dataWriteServices;
            LexiconMapProvider = lexiconMapProvider;
            StopPropertyProvider = stopPropertyProvider;
            GtfsStaticStore = gtfsStaticStore;
            LoggerFactory = loggerFactory;
        }

        /// <summary>
        /// Loads every line and maps each one through ToRoute. An empty line list yields an empty
        /// route list.
        /// </summary>
        public async Task<IList<Route>> LoadRoutesAsync()
        {
            var lineList = await DataReadServices.LoadLinesAsync();
            return lineList.Select(x => x.ToRoute()).ToList();
        }

        public async Task<IList<RouteDestination>> LoadRouteDestinationsAsync(string routeId) =>
            await DataReadServices.LoadRouteDestinationsAsync(LexiconMapProvider.Rules, routeId);

        /// <summary>
        /// The data read is wrapped in a delegate rather than awaited here, so the trip query runs
        /// only when the stop property provider invokes it. Whatever list the provider returns is
        /// what callers get.
        /// </summary>
        public async Task<IList<TripStopInfo>> LoadTripStopInfosAsync(string tripId) =>
            await StopPropertyProvider.GetStopsAsync<TripStopInfo>(
                async () => await DataReadServices.LoadTripStopInfosAsync(LexiconMapProvider.Rules, tripId));

        public async Task<IList<StopByRoute>> LoadTripStopInfosByRouteAsync(string routeId) =>
            await StopPropertyProvider.GetStopsAsync<StopByRoute>(
                async () => await DataReadServices.LoadTripStopInfosByLineAsync(LexiconMapProvider.Rules, routeId));

        /// <summary>
        /// Same delegate pattern as the per-route variant. The data call takes no route id, only
        /// the rules.
        /// </summary>
        public async Task<IList<StopByRoute>> LoadTripStopInfosByAllRoutesAsync() =>
            await StopPropertyProvider.GetStopsAsync<StopByRoute>(
                async () => await DataReadServices.LoadTripStopInfosByAllLinesAsync(LexiconMapProvider.Rules));

        public async Task<IList<VehiclePosition>> LoadVehiclePositionsAsync(string? vehicleNumber = null) =>
            await DataReadServices.LoadVehiclePositionsAsync(vehicleNumber);

        public async Task<IList<VehicleMonitoringConnection>> LoadVehicleMonitoringConnectionsAsync(string agencyId, string tripId, string vehicleNumber, string? stopId = null)
        {
            // Same raw query as LoadStopMonitoringListAsync except for the final flag, which is
            // true here and false there.
            var raw = await DataReadServices.LoadRawStopMonitoringListAsync(LexiconMapProvider.Rules, agencyId, tripId, vehicleNumber, stopId, true);
            // Each raw row becomes one connection, field for field, in the record's constructor
            // order. Only CurrentStatus is passed through OrEmpty before it is stored.
            return raw
                .Select(x => new VehicleMonitoringConnection(
                    x.RouteId,
                    x.RouteColor,
                    x.DestinationName,
                    x.RouteName,
                    x.StopScheduleRelationship,
                    x.ExpectedArrivalDate,
                    x.StopId,
                    x.StopName,
                    x.CurrentStatus.OrEmpty(),
                    x.StopPlatformName,
                    x.VehicleTypeShortName,
                    x.TransportMode,
                    x.RemainingDistance))
                .ToList();
        }

        public async Task<IList<StopMonitoring>> LoadStopMonitoringListAsync(string agencyId, string tripId, string vehicleNumber, string? stopId = null)
        {
            // Uses the raw monitoring query with the last flag set to false, then keeps only stop
            // identity, arrival, cancellation and status.
            var raw = await DataReadServices.LoadRawStopMonitoringListAsync(LexiconMapProvider.Rules, agencyId, tripId, vehicleNumber, stopId, false);
            return raw
                .Select(x => new StopMonitoring(
                    x.StopId,
                    x.StopName,
                    x.ExpectedArrivalDate,
                    x.IsCancelled,
                    x.CurrentStatus.OrEmpty()))
                .ToList();
        }

        public async Task<ShapeJourneyStop?> LoadShapeJourneyStopAsync(string routeId, string vehicleNumber)
        {
            var shapeJourney = await DataReadServices.LoadShapeJourneyStopAsync(LexiconMapProvider.Rules, routeId, vehicleNumber);
            // A null journey, null Stops or an empty Stops list is returned as is, so the stop
            // property provider is never called with nothing to enrich.
            if (shapeJourney?.Stops == null || !shapeJourney.Stops.Any())
            {
                return shapeJourney;
            }

            // This overload receives the already-loaded list plus a null first argument, and the
            // returned list replaces Stops on the same journey object.
            shapeJourney.Stops = await StopPropertyProvider.GetStopsAsync(null, shapeJourney.Stops);
            return shapeJourney;
        }

        public async Task<IList<ConnectionRoute>> LoadConnectionRoutesAsync(string stopId, string routeId, TimeSpan arrivalTime) =>
            await DataReadServices.LoadConnectionRoutesAsync(stopId, routeId, arrivalTime);

        public async Task<Response<bool>> ImportTimetableAsync()
        {
            // A new import task is built for each call from the shared client, writer and logger
            // factory.
            var task = new ImportTimeTableTask(this.Services, this.DataWriteServices, this.LoggerFactory);
            var response = await task.ExecuteAsync();
            // A failed import is returned unchanged and the GTFS store is left untouched.
            if (!response.IsSuccess)
            {
                return response;
            }

            // Routes are refreshed before stops. Neither result changes the returned response, and
            // an exception from either call propagates to the caller.
            await this.GtfsStaticStore.UpdateRoutesAsync(LexiconMapProvider.Rules, true);
            await this.GtfsStaticStore.UpdateStopsAsync(LexiconMapProvider.Rules, true);
            
            return response;
        }
    }
}
