using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Telemetry;
using Foundation.Common.Tracking;
using Foundation.Common.Tracking.Distribution.Events;
using NLog;

namespace Foundation.Analytics
{
    /// <summary>
    /// Sends each event, with the global properties, to the tracking intake in the background.
    /// </summary>
    public sealed class EventTracker : IEventTracker
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly TelemetryClient _client;
        private readonly GlobalPropertiesEventBuilder _globalProperties;

        public EventTracker(TelemetryClient client, GlobalPropertiesEventBuilder globalProperties)
        {
            _client = Check.NotNull(client, nameof(client));
            _globalProperties = Check.NotNull(globalProperties, nameof(globalProperties));
        }

        public void Track(string eventName) => Track(eventName, null);

        public void Track(string eventName, IDictionary<string, object> properties)
        {
            // An empty event name is rejected before anything is sent.
            Check.NotEmpty(eventName, nameof(eventName));
            // Global properties are built on the caller's thread; the one-argument overload passes
            // null properties.
            Send(eventName, _globalProperties.Build(properties));
        }

        /// <summary>
        /// Async void by design: Track returns before the send completes, and a failed send is only
        /// logged.
        /// </summary>
        private async void Send(string eventName, IDictionary<string, object> properties)
        {
            try
            {
                await _client.Track(eventName, properties).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "The event {0} could not be sent.", eventName);
            }
        }
    }
}
