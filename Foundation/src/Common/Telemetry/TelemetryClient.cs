using System.Collections.Generic;
using System.Threading.Tasks;
using Foundation.Common.Rpc;

namespace Foundation.Common.Telemetry
{
    /// <summary>
    /// The backend's tracking intake.
    /// </summary>
    public class TelemetryClient : ApiClient
    {
        public TelemetryClient(ConnectionOptions options)
            : base(options, "TrackingApi")
        {
        }

        /// <summary>
        /// Sends one event; the body is an object with members eventName and properties.
        /// </summary>
        public Task Track(string eventName, IDictionary<string, object> properties) => CallAsync<object>(new { eventName, properties });
    }
}
