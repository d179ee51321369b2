using System;
using System.Collections.Concurrent;
using Foundation.Common;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// Answers the service states by key.
    /// </summary>
    public interface IServiceStateAggregator
    {
        /// <summary>
        /// Throws <see cref="ArgumentException"/> for a key no state is registered under.
        /// </summary>
        object GetState(Guid id);
    }

    /// <summary>
    /// The service states, open to registration.
    /// </summary>
    public interface IServiceStateAggregatorInternal : IServiceStateAggregator
    {
        /// <summary>
        /// A later state with the same key replaces the earlier one.
        /// </summary>
        void RegisterState(ServiceState state);
    }

    /// <summary>
    /// Keeps the registered service states and reads each one when it is asked for.
    /// </summary>
    internal sealed class ServiceStateAggregator : IServiceStateAggregatorInternal
    {
        private readonly ConcurrentDictionary<Guid, ServiceState> _states = new ConcurrentDictionary<Guid, ServiceState>();

        public void RegisterState(ServiceState state)
        {
            Guard.NotNull(state, nameof(state));
            _states[state.Key] = state;
        }

        public object GetState(Guid id)
        {
            if (!_states.TryGetValue(id, out var state))
            {
                throw new ArgumentException("No service state is registered under " + id + ".", nameof(id));
            }
            return state.State.Value;
        }
    }
}
