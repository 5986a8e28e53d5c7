// Stand-in for the maker's library Prireto.Integration.Mikrotik (not served by any registry): the API of a Mikrotik router, by its connection settings.
using Microsoft.Extensions.Logging;
using Prireto.Integration.Mikrotik.Domain;
using Prireto.Integration.Mikrotik.Interfaces;

namespace Prireto.Integration.Mikrotik.Services;

public class MikrotikServicesFactory : IMikrotikServicesFactory
{
    private readonly ILoggerFactory _loggerFactory;

    public MikrotikServicesFactory(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public IMikrotikServices Build(MikrotikConnectionConfig config) => new MikrotikServices(config, _loggerFactory.CreateLogger<MikrotikServices>());
}
