/*
 * Registers the connection-settings provider and the services factory for the second VPN
 * integration with the dependency-injection container, both as transient, so each resolution gets
 * a new instance.
 */
using Prireto.Integration.Mikrotik.Interfaces;
using Prireto.Integration.Mikrotik.Providers;
using Prireto.Integration.Mikrotik.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services;

public static class AwsChrServicesExtensions
{
    public static void AddAwsChrServices(this IServiceCollection services)
    {
        services.AddTransient<IAwsChrConnectionSettingsProvider, AwsChrConnectionSettingsProvider>();
        services.AddTransient<IMikrotikServicesFactory, MikrotikServicesFactory>();
    }
}
