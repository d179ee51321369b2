using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Vpn.Common;

namespace Foundation.Vpn
{
    /// <summary>
    /// The tunnel engine: connects the tunnel to a location and reports its state and traffic.
    /// </summary>
    public interface IVpnEngine
    {
        VpnEngineState State { get; }

        event ValueEventHandler<VpnEngineState> StateChanged;

        /// <summary>
        /// Raised while connected with the traffic counted since the connection was made.
        /// </summary>
        event ValueEventHandler<VpnConnectionCounters> CountersChanged;

        /// <summary>
        /// Completes once the tunnel is up; faults when it cannot be brought up.
        /// </summary>
        Task Connect(string location, VpnOptions options);

        Task Disconnect();

        /// <summary>
        /// The location of the last connect request; null parts when none was made.
        /// </summary>
        void GetRequestedLocation(out string countryCode, out string countryName, out string cityCode, out string cityName);
    }

    /// <summary>
    /// The states of the tunnel engine.
    /// </summary>
    public enum VpnEngineState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
    }
}
