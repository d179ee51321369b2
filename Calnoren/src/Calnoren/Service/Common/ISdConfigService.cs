using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Foundation.Vpn.ServiceDiscovery;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// Answers the GPR and tracking settings that service discovery holds.
    /// </summary>
    internal interface ISdConfigService
    {
        GprSettingsData GetDefaultGprSettings();

        Task<GprSettingsData> QueryGprSettings();

        Task<TrackingSettings> QueryTrackingSettings();
    }
}
