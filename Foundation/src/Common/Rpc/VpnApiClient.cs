using System.Threading.Tasks;
using Foundation.Common.Atomic;

namespace Foundation.Common.Rpc
{
    /// <summary>
    /// The VPN backend: the load of the servers of a location.
    /// </summary>
    public class VpnApiClient : ApiClient
    {
        public VpnApiClient(ConnectionOptions options)
            : base(options, "VpnApi")
        {
        }

        /// <summary>
        /// <see cref="AtomicGuid.Empty"/> asks for the location the device has chosen.
        /// </summary>
        public Task<LocationLoad> GetLocationLoad(AtomicGuid locationId) => CallAsync<LocationLoad>(new { locationId });
    }

    /// <summary>
    /// A location's load, in percent.
    /// </summary>
    public class LocationLoad
    {
        public double Load { get; set; }
    }
}
