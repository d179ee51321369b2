namespace Foundation.Vpn.Networking
{
    /// <summary>
    /// The switches of network-change handling: reporting, and turning the VPN on by network kind.
    /// </summary>
    public interface INetworkChangePropertiesProvider
    {
        /// <summary>
        /// Whether network changes are reported.
        /// </summary>
        bool IsEnabled { get; set; }

        bool TurnOnForSafeHotspots { get; set; }

        bool TurnOnForUnsafeHotspots { get; set; }

        bool TurnOnForOtherNetworks { get; set; }
    }

    /// <summary>
    /// Keeps the network-change switches (the innermost provider that decorators wrap).
    /// </summary>
    public sealed class NetworkChangeProperties : INetworkChangePropertiesProvider
    {
        public bool IsEnabled { get; set; }

        public bool TurnOnForSafeHotspots { get; set; }

        public bool TurnOnForUnsafeHotspots { get; set; }

        public bool TurnOnForOtherNetworks { get; set; }
    }
}
