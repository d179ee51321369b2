using System;
using Foundation.Common;
using Foundation.Common.Data;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// A state of the service that clients can query by its key.
    /// </summary>
    public sealed class ServiceState
    {
        public ServiceState(Guid key, IValueProvider<object> state)
        {
            Key = key;
            State = Guard.NotNull(state, nameof(state));
        }

        public Guid Key { get; }

        /// <summary>
        /// Read afresh at each query.
        /// </summary>
        public IValueProvider<object> State { get; }
    }

    /// <summary>
    /// The keys of the service states.
    /// </summary>
    public static class ServiceStateKey
    {
        /// <summary>
        /// Whether the network interface with the default route is usable.
        /// </summary>
        public static readonly Guid IsPrimaryInterfaceValid = new Guid("71b07409-6af7-4341-bfd0-7c1a20d9a1f3");

        /// <summary>
        /// Whether the traffic goes through the tunnel.
        /// </summary>
        public static readonly Guid IsTrafficDiverted = new Guid("df31866a-028a-40a4-91bc-657efd7f2d04");

        /// <summary>
        /// Whether only the product's resolvers answer DNS queries.
        /// </summary>
        public static readonly Guid IsDnsProtected = new Guid("e8bc2f79-7f2b-4aea-a4fb-f566418540b7");
    }
}
