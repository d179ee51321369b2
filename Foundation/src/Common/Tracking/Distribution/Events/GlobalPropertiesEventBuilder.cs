using System.Collections.Generic;
using System.Collections.Immutable;

namespace Foundation.Common.Tracking.Distribution.Events
{
    /// <summary>
    /// Properties attached to every event sent after they were added.
    /// </summary>
    public class GlobalPropertiesEventBuilder
    {
        private ImmutableDictionary<string, object> _globalProperties = ImmutableDictionary<string, object>.Empty;

        /// <summary>
        /// Merges <paramref name="properties"/> into the global ones; a key already there takes the new value.
        /// </summary>
        public void AddGlobalProperties(IDictionary<string, object> properties)
        {
            ImmutableInterlocked.Update(ref _globalProperties, globals => globals.SetItems(properties));
        }

        /// <summary>
        /// The properties an event is sent with: the global ones, overridden by the event's own.
        /// </summary>
        public IDictionary<string, object> Build(IDictionary<string, object> properties)
        {
            var result = new Dictionary<string, object>(_globalProperties);
            if (properties != null)
            {
                foreach (var property in properties)
                {
                    result[property.Key] = property.Value;
                }
            }

            return result;
        }
    }
}
