using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Threading;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk.IoC;
using NLog;

namespace Calnoren.Service.Backend.VpnConnection
{
    /// <summary>
    /// The VPN connection: connects the tunnel to a location, reconnects and disconnects it.
    /// </summary>
    public interface IVpnConnectionService : Foundation.Common.IAsyncDisposable
    {
        event ValueEventHandler<ConnectionState> ConnectionStateChanged;

        bool IsDisconnected();

        /// <summary>
        /// Connects to the chosen virtual location.
        /// </summary>
        Task Connect(string reason);

        Task ConnectTo(string location, string reason);

        /// <summary>
        /// Connects again to the location of the last connection (or the chosen one).
        /// </summary>
        Task Reconnect();

        Task Disconnect(string reason);
    }

    /// <summary>
    /// Drives the tunnel engine one request at a time, with the options the configurator gives, and
    /// reports the engine's state as the connection state.
    /// </summary>
    internal sealed class VpnConnectionService : IVpnConnectionService
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Serializes connects and disconnects, so a disconnect waits for a pending connect to
        /// finish.
        /// </summary>
        private readonly AsyncLock _lock = new AsyncLock();
        private readonly IVpnEngine _engine;
        private readonly IVpnConnectionConfigurator _configurator;
        private readonly IValueProvider<string> _virtualLocation;
        /// <summary>
        /// Read by Reconnect outside the lock, hence volatile.
        /// </summary>
        private volatile string _location;

        public VpnConnectionService(
            IVpnEngine engine,
            IVpnConnectionConfigurator configurator,
            [Key("VirtualLocation")] IValueProvider<string> virtualLocation)
        {
            _engine = Guard.NotNull(engine, nameof(engine));
            _configurator = Guard.NotNull(configurator, nameof(configurator));
            _virtualLocation = Guard.NotNull(virtualLocation, nameof(virtualLocation));
            engine.StateChanged += OnEngineStateChanged;
        }

        public event ValueEventHandler<ConnectionState> ConnectionStateChanged;

        /// <summary>
        /// Connecting and Disconnecting count as not disconnected.
        /// </summary>
        public bool IsDisconnected() => _engine.State == VpnEngineState.Disconnected;

        /// <summary>
        /// The chosen location is read before the lock is taken, not when the connect actually
        /// runs.
        /// </summary>
        public Task Connect(string reason) => ConnectTo(ChosenLocation, reason);

        public async Task ConnectTo(string location, string reason)
        {
            // Checked before the lock, so a null location never queues.
            Guard.NotNull(location, nameof(location));
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                Log.Info("Connecting to {0} ({1})", location, reason);
                var options = new VpnOptionsBuilder();
                _configurator.ConfigureOptions(options);
                // Stored before the engine connects, so even a failed attempt becomes the location
                // Reconnect uses.
                _location = location;
                await _engine.Connect(location, options.Build()).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Goes through ConnectTo and queues behind the lock like any request; before any connect
        /// it falls back to the chosen location.
        /// </summary>
        public Task Reconnect() => ConnectTo(_location ?? ChosenLocation, ConnectionReasonTag.Reconnecting);

        public async Task Disconnect(string reason)
        {
            using (await _lock.LockAsync().ConfigureAwait(false))
            {
                Log.Info("Disconnecting ({0})", reason);
                await _engine.Disconnect().ConfigureAwait(false);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Unsubscribed first, so the disconnect below raises no ConnectionStateChanged.
            _engine.StateChanged -= OnEngineStateChanged;
            if (!IsDisconnected())
            {
                await Disconnect(nameof(DisposeAsync)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Without a chosen location the default location's code is used.
        /// </summary>
        private string ChosenLocation => _virtualLocation.Value ?? VpnLocation.Default.Code;

        private void OnEngineStateChanged(object sender, ValueEventArgs<VpnEngineState> e)
        {
            ConnectionStateChanged?.Invoke(this, new ValueEventArgs<ConnectionState>(ToConnectionState(e.Value)));
        }

        private static ConnectionState ToConnectionState(VpnEngineState state)
        {
            switch (state)
            {
                case VpnEngineState.Connecting:
                    return ConnectionState.Connecting;
                case VpnEngineState.Connected:
                    return ConnectionState.Connected;
                case VpnEngineState.Disconnecting:
                    return ConnectionState.Disconnecting;
                // Any other engine state, including values added later, maps to Disconnected.
                default:
                    return ConnectionState.Disconnected;
            }
        }
    }
}
