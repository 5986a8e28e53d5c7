// Stand-in for the maker's library Prireto.Integration.Odoo (not served by any registry): the vehicles of the Odoo CQRS read store in PostgreSQL.
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prireto.Integration.Odoo.API.Domain.Vehicle;
using Prireto.Integration.Odoo.DataAccess.Interfaces;
using Prireto.Integration.Odoo.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Integration.Odoo.DataAccess.PostgreSQL.Services;

/// <summary>
/// Keeps each vehicle whole as JSON in <c>odoo_cqrs.vehicles</c>, keyed by its Odoo id. Operator keys and names match
/// exactly, as Odoo gives them; a vehicle that is not there loads as null.
/// </summary>
public class OdooCqrsDataAccessServices : IOdooCqrsDataAccessServices
{
    private readonly IOdooCqrsDataContextFactory _contextFactory;

    public OdooCqrsDataAccessServices(IOdooCqrsDataContextFactory contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public IList<Vehicle> LoadVehiclesByOperator(string operatorKey)
    {
        using var context = _contextFactory.Create();
        return Find(context, x => x.OperatorKey == operatorKey).ToList().Select(ToVehicle).ToList();
    }

    public async Task<IList<Vehicle>> LoadVehiclesByOperatorAsync(string operatorKey)
    {
        await using var context = _contextFactory.Create();
        return (await Find(context, x => x.OperatorKey == operatorKey).ToListAsync()).Select(ToVehicle).ToList();
    }

    public Vehicle? LoadVehicleByName(string operatorKey, string vehicleName)
    {
        using var context = _contextFactory.Create();
        var json = Find(context, x => x.OperatorKey == operatorKey && x.Name == vehicleName).FirstOrDefault();
        return json is null ? null : ToVehicle(json);
    }

    public async Task<Vehicle?> LoadVehicleByIdAsync(string operatorKey, string id)
    {
        await using var context = _contextFactory.Create();
        var json = await Find(context, x => x.OperatorKey == operatorKey && x.Id == id).FirstOrDefaultAsync();
        return json is null ? null : ToVehicle(json);
    }

    public async Task<Vehicle?> LoadVehicleByNameAsync(string operatorKey, string vehicleName)
    {
        await using var context = _contextFactory.Create();
        var json = await Find(context, x => x.OperatorKey == operatorKey && x.Name == vehicleName).FirstOrDefaultAsync();
        return json is null ? null : ToVehicle(json);
    }

    public async Task AddOrUpdateVehicleAsync(Vehicle vehicle)
    {
        var json = JsonSerializer.Serialize(vehicle);
        await using var context = _contextFactory.Create();
        await context.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO odoo_cqrs.vehicles (id, operator_key, name, vehicle)
            VALUES ({vehicle.Id}, {vehicle.OperatorKey}, {vehicle.Name}, {json}::jsonb)
            ON CONFLICT (id) DO UPDATE SET operator_key = EXCLUDED.operator_key, name = EXCLUDED.name, vehicle = EXCLUDED.vehicle
            """);
    }

    private static IQueryable<string> Find(OdooCqrsDataContext context, Expression<Func<OdooVehicleRecord, bool>> where) =>
        context.Vehicles.AsNoTracking().Where(where).Select(x => x.Vehicle);

    private static Vehicle ToVehicle(string json) => JsonSerializer.Deserialize<Vehicle>(json)!;
}
