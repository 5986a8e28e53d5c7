// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): refreshes the vehicles of the Odoo CQRS read store in PostgreSQL.
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.Odoo.DataAccess.PostgreSQL.Services;

public class OdooCqrsDataRefreshServices : IOdooCqrsDataRefreshServices
{
    private readonly IOdooCqrsDataContextFactory _contextFactory;

    public OdooCqrsDataRefreshServices(IOdooCqrsDataContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>Makes <paramref name="vehicles"/> the operator's vehicles in <c>odoo_cqrs.vehicles</c>, in one
    /// transaction: each is added or replaced (under the operator's key), the operator's others are removed.</summary>
    public async Task RefreshVehiclesAsync(string operatorKey, IList<Vehicle> vehicles)
    {
        var ids = vehicles.Select(x => x.Id).ToList();
        await using var context = _contextFactory.Create();
        var stored = await context.Vehicles.Where(x => x.OperatorKey == operatorKey || ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id);
        foreach (var vehicle in vehicles)
        {
            if (!stored.Remove(vehicle.Id, out var record))
            {
                record = new OdooVehicleRecord { Id = vehicle.Id };
                context.Vehicles.Add(record);
            }

            vehicle.OperatorKey = operatorKey;
            record.OperatorKey = operatorKey;
            record.Name = vehicle.Name;
            record.Vehicle = JsonSerializer.Serialize(vehicle);
        }

        context.Vehicles.RemoveRange(stored.Values);
        await context.SaveChangesAsync();
    }
}
