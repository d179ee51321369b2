using Foundation.Annotations;
using Foundation.Common.Networking;
using Foundation.Vpn.Common;
using Foundation.Vpn.Context;
using Foundation.Vpn.Networking;
using Foundation.Vpn.Sdk;

namespace Foundation.Vpn
{
    /// <summary>
    /// Registers the services that follow the tunnel engine and the machine's network; the engine
    /// itself is registered by the product.
    /// </summary>
    public sealed class VpnModule : IServiceModule
    {
        /// <summary>
        /// Singletons are built on first request, so these may come in any order, and IVpnEngine
        /// only has to be registered before NetworkStateAwareness is first resolved. A later
        /// registration of the same service replaces its entry here.
        /// </summary>
        public void Register(IServiceRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));
            registrar.RegisterSingleton<IVpnSessionStatistic, VpnSessionStatistic>();
            registrar.RegisterSingleton<IVpnSessionEvents, VpnSessionEvents>();
            registrar.RegisterSingleton<INetworkStateAwareness, NetworkStateAwareness>();
            registrar.RegisterSingleton<IStatus, VpnStatus>();
            // Registered without an interface, so it resolves only by its concrete type.
            registrar.RegisterSingleton<HeartbeatStatus>();
            registrar.RegisterSingleton<INetworkChangePropertiesProvider, NetworkChangeProperties>();
            registrar.RegisterSingleton<INetworkChangeManager, NetworkChangeManager>();
            registrar.RegisterSingleton<INetworkDiscoveryManager, NetworkDiscoveryManager>();
            registrar.RegisterSingleton<IIPAddressService, IPAddressService>();
            registrar.RegisterSingleton<ILatencyService, LatencyService>();
        }
    }
}
