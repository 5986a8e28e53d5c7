using Prireto.Integration.OpenWRT;
using Prireto.Integration.OpenWRT.Interfaces;
using Prireto.Integration.OpenWRT.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Prireto.Evnolia.Services.API.Services.Extensions.Services
{
    /// <summary>
    /// The OpenWrtServicesExtensions class provides extension methods for configuring OpenWRT services.
    /// </summary>
    public static class OpenWrtServicesExtensions
    {
        /// <summary>
        /// Adds the OpenWrt services to the given service collection.
        /// </summary>
        /// <param name="services">The service collection.</param>
        /// <remarks>
        /// This method adds the following services to the given service collection:
        /// - OpenWrtServices
        /// - OpenWRTUbusServicesClient
        /// - OpenWRTServicesSettingsProvider
        /// - OpenWRTCGIServicesClient
        /// - OpenWRTSSHServiceClient
        /// - OpenWrtPasswordManagerServices
        /// </remarks>
        public static void AddOpenWrtServices(this IServiceCollection services)
        {
            // Each client is transient, so every consumer gets its own Ubus, CGI and SSH client
            // instance and none is shared.
            services.AddTransient<IOpenWRTServices, OpenWRTServices>();
            services.AddTransient<IOpenWRTUbusServicesClient, OpenWRTUbusServicesClient>();
            // The settings provider is transient as well, so each resolve reads its values through
            // a new instance.
            services.AddTransient<IOpenWRTServicesSettingsProvider, OpenWRTServicesSettingsProvider>();
            services.AddTransient<IOpenWRTCGIServiceClient, OpenWRTCGIServiceClient>();
            services.AddTransient<IOpenWRTSSHServiceClient, OpenWRTSSHServiceClient>();
            services.AddTransient<IOpenWRTPasswordManagerServices, OpenWRTPasswordManagerServices>();
        }
    }
}
