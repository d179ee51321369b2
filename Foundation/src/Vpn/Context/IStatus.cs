using System;
using System.Collections.Generic;
using System.Globalization;
using Foundation.Annotations;
using Foundation.Common;
using Foundation.Common.Networking.NetworkInterfaceStatus;
using Foundation.Vpn.Sdk;

namespace Foundation.Vpn.Context
{
    /// <summary>
    /// The live status of the tunnel.
    /// </summary>
    public interface IStatus
    {
        VpnEndpoints Endpoints { get; }

        /// <summary>
        /// A status property by its type; throws <see cref="KeyNotFoundException"/> for a type it does not hold.
        /// </summary>
        T GetProperty<T>();
    }

    /// <summary>
    /// The endpoints of the tunnel.
    /// </summary>
    public sealed class VpnEndpoints
    {
        public VpnEndpoints(ConnectionPath connectionPath)
        {
            ConnectionPath = connectionPath;
        }

        public ConnectionPath ConnectionPath { get; }
    }

    /// <summary>
    /// The path from this machine through the tunnel.
    /// </summary>
    public sealed class ConnectionPath
    {
        public ConnectionPath(VpnEngineState state)
        {
            State = state;
        }

        public VpnEngineState State { get; }
    }

    /// <summary>
    /// Who the tunnel carries and the address it is seen from.
    /// </summary>
    public sealed class NetworkInformation
    {
        public NetworkInformation(string userId, string externalIp)
        {
            UserId = userId;
            ExternalIp = externalIp;
        }

        public string UserId { get; }

        public string ExternalIp { get; }
    }

    /// <summary>
    /// The status read from the engine at each access: the user is this device (its hash) and
    /// the address is that of the interface with the default route.
    /// </summary>
    public sealed class VpnStatus : IStatus
    {
        private readonly IVpnEngine _engine;
        private readonly Dictionary<Type, Func<object>> _properties;

        public VpnStatus(IVpnEngine engine, IProductInstance product)
        {
            _engine = Check.NotNull(engine, nameof(engine));
            Check.NotNull(product, nameof(product));
            _properties = new Dictionary<Type, Func<object>>
            {
                [typeof(NetworkInformation)] = () => new NetworkInformation(
                    product.DeviceHash.Value,
                    PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultLocalAddress()?.ToString()),
            };
        }

        public VpnEndpoints Endpoints => new VpnEndpoints(new ConnectionPath(_engine.State));

        public T GetProperty<T>()
        {
            if (!_properties.TryGetValue(typeof(T), out var property))
            {
                throw new KeyNotFoundException("The status has no " + typeof(T).Name + ".");
            }
            return (T)property();
        }
    }

    /// <summary>
    /// The engine's heartbeat: its state and when it last changed.
    /// </summary>
    public sealed class HeartbeatStatus
    {
        private readonly object _lock = new object();
        private VpnEngineState _state;
        private DateTimeOffset _changed = DateTimeOffset.UtcNow;

        public HeartbeatStatus(IVpnEngine engine)
        {
            _state = Check.NotNull(engine, nameof(engine)).State;
            engine.StateChanged += OnEngineStateChanged;
        }

        public Dictionary<string, string> ToDictionary()
        {
            lock (_lock)
            {
                return new Dictionary<string, string>
                {
                    ["State"] = _state.ToString(),
                    ["Changed"] = _changed.ToString("o", CultureInfo.InvariantCulture),
                };
            }
        }

        private void OnEngineStateChanged(object sender, ValueEventArgs<VpnEngineState> e)
        {
            lock (_lock)
            {
                _state = e.Value;
                _changed = DateTimeOffset.UtcNow;
            }
        }
    }
}
