using Calnoren.Service.Backend.Authentication;
using Calnoren.Service.Backend.Purchase;
using Foundation.Common;
using Foundation.Common.Events;
using Foundation.Common.Rpc;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;

namespace Calnoren.Service.Backend
{
    /// <summary>
    /// Registers the services that stand on the backend: sign-in, purchases, app configuration and service discovery.
    /// </summary>
    public sealed class BackendModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            // Checked first so nothing gets registered against a null registrar.
            Guard.NotNull(registrar, nameof(registrar));
            registrar.RegisterSingleton<ConnectionOptions>();
            registrar.RegisterSingleton<IEventBus, EventBus>();
            registrar.RegisterSingleton<IAuthenticationService, AuthenticationService>();
            registrar.RegisterSingleton<PurchaseFacade>();
            registrar.RegisterSingleton<IAppConfigService, AppConfigService>();
            // ServiceDiscoverer is named as the implementation of four interfaces; each
            // registration here is a separate call and must be kept when another is added or
            // removed.
            registrar.RegisterSingleton<IServiceDiscoverer, ServiceDiscoverer>();
            registrar.RegisterSingleton<IUpdateInfoDiscoverer, ServiceDiscoverer>();
            registrar.RegisterSingleton<IGprSettingsDiscoverer, ServiceDiscoverer>();
            registrar.RegisterSingleton<ITrackingSettingsDiscoverer, ServiceDiscoverer>();
        }
    }
}
