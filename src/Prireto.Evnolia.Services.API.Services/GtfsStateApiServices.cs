/*
 * Forwards GTFS realtime state lookups for a list of vehicle ids to the GTFS data state services.
 */
using Prireto.Integration.GTFS.DataAccess.Interfaces;
using Prireto.Integration.GTFS.Domain.API;
using Prireto.Evnolia.Services.API.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Prireto.Evnolia.Services.API.Services
{
    public class GtfsStateApiServices : IGtfsStateApiServices
    {
        private IGtfsDataStateServices _services;

        public GtfsStateApiServices(IGtfsDataStateServices services)
        {
            this._services = services;
        }

        /// <summary>
        /// Returns the inner service's result unchanged, with no filtering or null handling here.
        /// </summary>
        public async Task<IList<GtfsRtState>> LoadGtfsRtStateAsync(IList<string> vehicleIds)
        {
            var response = await _services.LoadGtfsRtStateAsync(vehicleIds);
            return response;
        }
    }
}
