/*
 * Adapts two settings discoverers to the service's data shapes and relays GPR settings updates
 * onto the event bus. The constructor subscribes to GprSettingsUpdatedEvent, and each such event
 * is converted to GprSettingsData and republished as GprSettingsDataUpdatedEvent. Default and
 * query calls pass straight to the discoverers, and GPR results go through the same conversion.
 * Dispose releases the subscription.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Foundation.Common;
using Foundation.Common.Diagnostics;
using Foundation.Common.Events;
using Foundation.Common.Threading;
using Foundation.Vpn.ServiceDiscovery;
using Foundation.Vpn.ServiceDiscovery.Events;
using Calnoren.Common.Rpc;
using Calnoren.Service.Common;

namespace Dalnono.Service.Common.Service
{
    internal sealed class SdConfigService : ISdConfigService, IDisposable
    {
        private readonly ISubscription _gprSettingsUpdatedEventSubscription;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SdConfigService(IGprSettingsDiscoverer gprDisc,
                               ITrackingSettingsDiscoverer trackingDisc,
                               IEventBus eventBus)
        {
            Diagnostic.Enter();

            GprSettingsDiscoverer = Guard.NotNull(gprDisc, nameof(gprDisc));
            TrackingSettingsDiscoverer = Guard.NotNull(trackingDisc, nameof(trackingDisc));
            EventBus = Guard.NotNull(eventBus, nameof(eventBus));
            // The subscription is taken after all three properties are assigned, so a handler call
            // can already reach EventBus; the returned handle is kept for Dispose.
            _gprSettingsUpdatedEventSubscription = EventBus.Subscribe<GprSettingsUpdatedEvent>(OnGprSettingsUpdatedEventAsync);
        }

        private IGprSettingsDiscoverer GprSettingsDiscoverer { get; }

        private ITrackingSettingsDiscoverer TrackingSettingsDiscoverer { get; }

        private IEventBus EventBus { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static GprSettingsData TransferGprSettings(GprSettings settings)
        {
            // Endpoints.Direct becomes PrimaryUrls and Endpoints.Bypass becomes BackupUrls;
            // ToArray copies each sequence into a new array, so later changes to the source
            // settings do not show in the result.
            return new GprSettingsData
            {
                BackupUrls = settings.Endpoints.Bypass.ToArray(),
                PrimaryUrls = settings.Endpoints.Direct.ToArray(),
            };
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GprSettingsData GetDefaultGprSettings()
        {
            return TransferGprSettings(GprSettingsDiscoverer.GetDefaultGprSettings());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<GprSettingsData> QueryGprSettings()
        {
            var gprSettings = await GprSettingsDiscoverer.QueryGprSettings();
            return TransferGprSettings(gprSettings);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<TrackingSettings> QueryTrackingSettings()
        {
            await ContextEx.SwitchToThreadPool(false);
            return await TrackingSettingsDiscoverer.QueryTrackingSettings();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task OnGprSettingsUpdatedEventAsync(GprSettingsUpdatedEvent evt)
        {
            var data = TransferGprSettings(evt.Settings);
            // Subscribers receive the converted URL arrays rather than the discoverer's
            // GprSettings object.
            await EventBus.PublishAsync(new Calnoren.Service.Backend.Events.GprSettingsDataUpdatedEvent(data));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            _gprSettingsUpdatedEventSubscription.Dispose();
        }
    }
}
