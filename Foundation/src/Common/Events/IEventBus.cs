using System;
using System.Threading.Tasks;

namespace Foundation.Common.Events
{
    /// <summary>
    /// Publish/subscribe of events, keyed by the event's type.
    /// </summary>
    public interface IEventBus
    {
        ISubscription Subscribe<TEvent>(Func<TEvent, Task> handler);

        Task PublishAsync<TEvent>(TEvent evt);
    }
}
