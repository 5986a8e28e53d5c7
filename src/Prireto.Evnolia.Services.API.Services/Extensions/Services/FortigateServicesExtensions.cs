/*
 * Registers the settings provider, the services factory and the services for the first VPN
 * integration as transient dependencies. Calling the extension once makes all three resolvable by
 * interface, and each resolution creates a new instance.
 */
using Prireto.Integration.Fortigate.Interfaces;
using Prireto.Integration.Fortigate.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services;

public static class FortigateServicesExtensions
{
    public static void AddFortigateServices(this IServiceCollection services)
    {
        services.AddTransient<IFortigateServicesSettingsProvider, FortigateServicesSettingsProvider>();
        services.AddTransient<IFortigateServicesFactory, FortigateServicesFactory>();
        services.AddTransient<IFortigateServices, FortigateServices>();
    }
}
