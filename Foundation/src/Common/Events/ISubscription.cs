using System;

namespace Foundation.Common.Events
{
    /// <summary>
    /// A handler's subscription to an event bus; disposing it unsubscribes.
    /// </summary>
    public interface ISubscription : IDisposable
    {
    }
}
