using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Events;
using Foundation.Common.Rpc;
using Foundation.Vpn.Common;
using Foundation.Vpn.ServiceDiscovery.Events;
using Newtonsoft.Json;

namespace Foundation.Vpn.ServiceDiscovery
{
    /// <summary>
    /// Service discovery over the backend: virtual locations, the offered update, GPR and tracking settings.
    /// </summary>
    public sealed class ServiceDiscoverer : ApiClient, IServiceDiscoverer, IUpdateInfoDiscoverer, IGprSettingsDiscoverer, ITrackingSettingsDiscoverer
    {
        private readonly IEventBus _eventBus;
        private string _lastGprSettings;

        public ServiceDiscoverer(ConnectionOptions options, IEventBus eventBus)
            : base(options, "DiscoveryApi")
        {
            _eventBus = Check.NotNull(eventBus, nameof(eventBus));
        }

        public Task<VpnLocation[]> QueryVirtualLocations() => CallAsync<VpnLocation[]>(null);

        public Task<UpdateInfo> QueryUpdateInfo(CancellationToken cancellationToken) => CallAsync<UpdateInfo>(null, cancellationToken);

        /// <summary>
        /// Without discovery the backend is reached directly at its configured address.
        /// </summary>
        public GprSettings GetDefaultGprSettings()
        {
            // There is no bypass list, and the only direct endpoint is the configured address.
            return new GprSettings { Endpoints = new GprEndpoints { Bypass = new string[0], Direct = new[] { Options.Address.ToString() } } };
        }

        public async Task<GprSettings> QueryGprSettings()
        {
            var settings = await CallAsync<GprSettings>(null).ConfigureAwait(false);
            // Settings are compared by their JSON, so the check needs no value equality on
            // GprSettings. A failed query throws before this point and keeps the last stored
            // value.
            var json = JsonConvert.SerializeObject(settings);
            // The exchange compares against the value stored just before it. The first answer
            // always publishes. Two identical answers racing publish once, and two different ones
            // both publish.
            if (Interlocked.Exchange(ref _lastGprSettings, json) != json)
            {
                await _eventBus.PublishAsync(new GprSettingsUpdatedEvent(settings)).ConfigureAwait(false);
            }

            return settings;
        }

        public Task<TrackingSettings> QueryTrackingSettings() => CallAsync<TrackingSettings>(null);
    }
}
