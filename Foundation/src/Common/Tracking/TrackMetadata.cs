using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Foundation.Common.Data.Declarative;
using Foundation.Common.Tracking.Declarative;
using Newtonsoft.Json;

namespace Foundation.Common.Tracking
{
    /// <summary>
    /// An event as it is sent: its name and its properties.
    /// </summary>
    public class TrackMetadata
    {
        [JsonConstructor]
        public TrackMetadata(string eventName, Dictionary<string, object> properties)
        {
            EventName = eventName;
            // Properties is never null.
            Properties = properties ?? new Dictionary<string, object>();
        }

        public string EventName { get; }

        public Dictionary<string, object> Properties { get; }

        /// <summary>
        /// The event named by [EventMetadata] (else the interface name), with every non-null property under its
        /// [PropertyMetadata] name (else the property name in snake_case).
        /// </summary>
        public static TrackMetadata Create<TEvent>(TEvent metaEvent) where TEvent : IMetaEvent<TEvent>
        {
            var type = typeof(TEvent);
            var properties = new Dictionary<string, object>();
            // The extended interfaces are walked too; if a name occurs twice, the last value wins.
            foreach (var property in new[] { type }.Concat(type.GetInterfaces()).SelectMany(i => i.GetProperties()))
            {
                var value = property.GetValue(metaEvent);
                // Null values are left out entirely, not sent as null.
                if (value != null)
                {
                    properties[property.GetCustomAttribute<PropertyMetadataAttribute>()?.Name ?? SnakeCase(property.Name)] = value;
                }
            }

            // Named after the static type TEvent, not the runtime type of metaEvent.
            return new TrackMetadata(type.GetCustomAttribute<EventMetadataAttribute>()?.Name ?? type.Name, properties);
        }

        private static string SnakeCase(string name)
        {
            var text = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                // An underscore only where an uppercase letter follows a non-uppercase one:
                // "ServerId" → "server_id", "userID" → "user_id", "VPNType" → "vpntype".
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                {
                    text.Append('_');
                }

                text.Append(char.ToLowerInvariant(name[i]));
            }

            return text.ToString();
        }
    }
}
