using System.Collections.Generic;

namespace Foundation.Common.Tracking
{
    /// <summary>
    /// Sends named events, with or without properties, to the tracking backend.
    /// </summary>
    public interface IEventTracker
    {
        void Track(string eventName);

        void Track(string eventName, IDictionary<string, object> properties);
    }
}
