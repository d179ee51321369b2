using System;
using System.Collections.Generic;
using System.Threading;
using Foundation.Common;
using Foundation.Common.Tracking;

namespace Calnoren.Service.Backend.Tracking.Decorators
{
    /// <summary>
    /// Gets the real tracker on the first event (and again after a failed attempt) and hands every event to it.
    /// </summary>
    public sealed class LazyEventTrackerDecorator : IEventTracker
    {
        private readonly Lazy<IEventTracker> _tracker;

        public LazyEventTrackerDecorator(Func<IEventTracker> factory)
        {
            _tracker = new Lazy<IEventTracker>(Guard.NotNull(factory, nameof(factory)), LazyThreadSafetyMode.PublicationOnly);
        }

        public void Track(string eventName) => _tracker.Value.Track(eventName);

        public void Track(string eventName, IDictionary<string, object> properties) => _tracker.Value.Track(eventName, properties);
    }
}
