using System;

namespace Foundation.Vpn.Common
{
    /// <summary>
    /// The virtual network adapter cannot carry the tunnel.
    /// </summary>
    public class VpnAdapterException : Exception
    {
        public VpnAdapterException(NetworkAdapterStatus adapterStatus)
            : base("The VPN adapter is not usable: " + adapterStatus)
        {
            AdapterStatus = adapterStatus;
        }

        public NetworkAdapterStatus AdapterStatus { get; }
    }

    /// <summary>
    /// Why the virtual network adapter is not usable.
    /// </summary>
    public enum NetworkAdapterStatus
    {
        MultipleOpenVpnConflict,
        UnsupportedOpenVpnVersion,
        UnsupportedWindowsTap,
        UnsupportedLinuxInternalStack,
    }
}
