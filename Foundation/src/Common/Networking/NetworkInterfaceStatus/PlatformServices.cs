using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Foundation.Common.Networking.NetworkInterfaceStatus
{
    /// <summary>
    /// The machine's network services.
    /// </summary>
    public static class PlatformServices
    {
        public static NetworkInterfaceStatusMonitor NetworkInterfaceStatusMonitor { get; } = new NetworkInterfaceStatusMonitor();
    }

    /// <summary>
    /// Finds the network interface that carries the default route.
    /// </summary>
    public sealed class NetworkInterfaceStatusMonitor
    {
        /// <summary>
        /// The IPv4 address of the interface with the default gateway; null when there is none.
        /// </summary>
        public IPAddress GetDefaultLocalAddress()
        {
            return FindDefault()?.Properties.UnicastAddresses
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>
        /// The IPv4 default gateway; null when there is none.
        /// </summary>
        public IPAddress GetDefaultGateway() => FindDefault()?.Gateway;

        private static (IPInterfaceProperties Properties, IPAddress Gateway)? FindDefault()
        {
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (networkInterface.OperationalStatus != OperationalStatus.Up
                    || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                var properties = networkInterface.GetIPProperties();
                var gateway = properties.GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
                if (gateway != null)
                {
                    return (properties, gateway);
                }
            }
            return null;
        }
    }
}
