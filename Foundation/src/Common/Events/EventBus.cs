using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;

namespace Foundation.Common.Events
{
    /// <summary>
    /// The in-process event bus: a published event goes to every handler subscribed to its type.
    /// </summary>
    public sealed class EventBus : IEventBus
    {
        private readonly object _sync = new object();
        /// <summary>
        /// Swapped whole under _sync; publishers read it without locking.
        /// </summary>
        private ImmutableDictionary<Type, ImmutableList<Delegate>> _handlers = ImmutableDictionary<Type, ImmutableList<Delegate>>.Empty;

        public ISubscription Subscribe<TEvent>(Func<TEvent, Task> handler)
        {
            Check.NotNull(handler, nameof(handler));
            Update(typeof(TEvent), handlers => handlers.Add(handler));
            // Removes the first delegate equal to handler from this type's list.
            return new Subscription(() => Update(typeof(TEvent), handlers => handlers.Remove(handler)));
        }

        /// <summary>
        /// Runs the handlers subscribed now, and completes when all of them have.
        /// </summary>
        public async Task PublishAsync<TEvent>(TEvent evt)
        {
            // Handlers subscribed after this read miss this event. No handlers gives an empty
            // list, and the task completes at once.
            var handlers = Volatile.Read(ref _handlers).GetValueOrDefault(typeof(TEvent), ImmutableList<Delegate>.Empty);
            // Handlers run concurrently; the task faults if any of them fails, but only after all
            // have finished.
            await Task.WhenAll(handlers.Cast<Func<TEvent, Task>>().Select(handler => handler(evt))).ConfigureAwait(false);
        }

        private void Update(Type eventType, Func<ImmutableList<Delegate>, ImmutableList<Delegate>> change)
        {
            lock (_sync)
            {
                var handlers = _handlers.GetValueOrDefault(eventType, ImmutableList<Delegate>.Empty);
                // A type's entry stays, possibly empty, after its last handler is removed.
                _handlers = _handlers.SetItem(eventType, change(handlers));
            }
        }

        private sealed class Subscription : ISubscription
        {
            private Action _unsubscribe;

            public Subscription(Action unsubscribe)
            {
                _unsubscribe = unsubscribe;
            }

            public void Dispose()
            {
                // Exchange makes unsubscribing happen at most once, even with concurrent or
                // repeated Dispose.
                Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
            }
        }
    }
}
