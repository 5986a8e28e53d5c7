/*
 * Serves synchronous, read-only lookups on the configuration schema. Each method opens its own
 * context from the factory, queries with AsNoTracking and disposes the context before returning,
 * so nothing is kept between calls. No exception leaves these methods: the catch logs it with its
 * message and returns null or an empty list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Prireto.Evnolia.DataAccess.Interfaces;
using Prireto.Evnolia.DataAccess.PostgreSQL.Interfaces;
using Prireto.Evnolia.Domain.Config;

namespace Prireto.Evnolia.DataAccess.PostgreSQL.Services;

/// <summary>
/// The configuration schema: the base (MQTT) address of each piece of equipment by serial number, and the
/// software products with their versions. A failed read is logged and gives nothing.
/// </summary>
public class EvnoliaConfigDataServices : IEvnoliaConfigDataServices
{
    private readonly IEvnoliaConfigDataContextFactory _dataContextFactory;
    private readonly ILogger<EvnoliaConfigDataServices> _logger;

    public EvnoliaConfigDataServices(IEvnoliaConfigDataContextFactory dataContextFactory, ILoggerFactory loggerFactory)
    {
        _dataContextFactory = dataContextFactory;
        _logger = loggerFactory.CreateLogger<EvnoliaConfigDataServices>();
    }

    public string? GetBaseAddressBySerialNo(string serialNo)
    {
        try
        {
            using var context = _dataContextFactory.Create();
            // Returns null when no equipment has the serial number. The query has no ordering, so
            // when several rows share a serial number, the row taken is whichever the database
            // returns first.
            return context.EquipmentConfigurations.AsNoTracking()
                .Where(x => x.SerialNo == serialNo)
                .Select(x => x.BaseAddress)
                .FirstOrDefault();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error on GetBaseAddressBySerialNo [{serialNo}]: [{exceptionMessage}]",
                serialNo, exception.Message);
            return null;
        }
    }

    public IList<SoftwareProduct> LoadSoftwareProducts()
    {
        try
        {
            using var context = _dataContextFactory.Create();
            return context.SoftwareProducts.AsNoTracking()
                .OrderBy(x => EF.Property<string>(x, EvnoliaConfigDataContext.ProductNo))
                .ToList();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error on LoadSoftwareProducts: [{exceptionMessage}]", exception.Message);
            // An empty list rather than null, so callers can enumerate the result even after a
            // failure.
            return [];
        }
    }

    public SoftwareProduct? LoadSoftwareProductByProductNo(string productNo)
    {
        try
        {
            using var context = _dataContextFactory.Create();
            return context.SoftwareProducts.AsNoTracking()
                .FirstOrDefault(x => EF.Property<string>(x, EvnoliaConfigDataContext.ProductNo) == productNo);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Error on LoadSoftwareProductByProductNo [{productNo}]: [{exceptionMessage}]",
                productNo, exception.Message);
            return null;
        }
    }
}
