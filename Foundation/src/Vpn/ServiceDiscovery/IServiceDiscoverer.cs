using System.Threading.Tasks;
using Foundation.Vpn.Common;

namespace Foundation.Vpn.ServiceDiscovery
{
    /// <summary>
    /// Asks service discovery for the virtual locations.
    /// </summary>
    public interface IServiceDiscoverer
    {
        Task<VpnLocation[]> QueryVirtualLocations();
    }

    /// <summary>
    /// The GPR endpoints: built-in defaults, or the ones service discovery gives.
    /// </summary>
    public interface IGprSettingsDiscoverer
    {
        GprSettings GetDefaultGprSettings();

        Task<GprSettings> QueryGprSettings();
    }

    /// <summary>
    /// Asks service discovery for the tracking settings.
    /// </summary>
    public interface ITrackingSettingsDiscoverer
    {
        Task<TrackingSettings> QueryTrackingSettings();
    }
}
