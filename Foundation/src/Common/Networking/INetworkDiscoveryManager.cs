using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Foundation.Common.Networking.NetworkInterfaceStatus;
using Foundation.Common.Threading;

namespace Foundation.Common.Networking
{
    /// <summary>
    /// Tells whether this machine can reach the internet.
    /// </summary>
    public interface INetworkDiscoveryManager
    {
        bool IsConnectedToInternet { get; }

        /// <summary>
        /// Completes with true once the internet is reachable, or with false when the timeout passes first.
        /// </summary>
        Task<bool> WaitForInternetConnection(TimeSpan timeout);
    }

    /// <summary>
    /// The internet counts as reachable while a network is up and a default gateway is known.
    /// </summary>
    public sealed class NetworkDiscoveryManager : INetworkDiscoveryManager
    {
        public bool IsConnectedToInternet =>
            NetworkInterface.GetIsNetworkAvailable() && PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultGateway() != null;

        public Task<bool> WaitForInternetConnection(TimeSpan timeout) => TaskServices.WaitUntil(() => IsConnectedToInternet, timeout);
    }
}
