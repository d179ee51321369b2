using Calnoren.Service.Backend.Connection;
using Calnoren.Service.Backend.Network;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.BandwidthLimit;
using Foundation.Common;
using Foundation.Vpn;
using Foundation.Vpn.Advanced;
using Foundation.Vpn.Security;
using Foundation.Vpn.Sdk;

namespace Calnoren.Service.DataPath
{
    /// <summary>
    /// Registers the data path: the tunnel engine with DNS protection and the block filter, the
    /// network-layer settings, the VPN connection, network security and the bandwidth service.
    /// </summary>
    public sealed class DataPathModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Guard.NotNull(registrar, nameof(registrar));
            registrar.RegisterSingleton<IVpnEngine, Platform.VpnEngine>();
            registrar.RegisterSingleton<IDnsSettingsManager, DnsSettingsManager>();
            registrar.RegisterSingleton<IBlockFilterPropertiesProvider, Platform.BlockFilter>();
            registrar.RegisterSingleton<NetworkLayerConfiguration>();
            registrar.RegisterSingleton<IVpnConnectionService, VpnConnectionService>();
            registrar.RegisterSingleton<IConnectionManager, ConnectionManager>();
            registrar.RegisterSingleton<NetworkSecurityManager>();
            registrar.RegisterSingleton<IBandwidthService, BandwidthService>();
        }
    }
}
