using Foundation.Analytics.Identification;
using Foundation.Annotations;
using Foundation.Common.Tracking;
using Foundation.Common.Tracking.Distribution.Events;
using Foundation.Vpn.Sdk;

namespace Foundation.Analytics
{
    /// <summary>
    /// Registers the analytics identities and, when this process tracks events, the event trackers.
    /// </summary>
    public sealed class AnalyticsModule : IServiceModule
    {
        private readonly bool _trackEvents;

        public AnalyticsModule(bool trackEvents)
        {
            _trackEvents = trackEvents;
        }

        public void Register(IServiceRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));
            registrar.RegisterSingleton<IAnalyticsIdentificationFactory, AnalyticsIdentificationFactory>();
            // Without event tracking these trackers are not registered, so nothing depending on
            // them resolves in that process.
            if (_trackEvents)
            {
                // EventTracker needs this builder, so the two are registered together.
                registrar.RegisterSingleton<GlobalPropertiesEventBuilder>();
                registrar.RegisterSingleton<IEventTracker, EventTracker>();
                registrar.RegisterSingleton<IMetaEventTracker, MetaEventTracker>();
            }
        }
    }
}
