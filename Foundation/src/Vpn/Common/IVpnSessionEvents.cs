using System;
using Foundation.Annotations;
using Foundation.Common;

namespace Foundation.Vpn.Common
{
    /// <summary>
    /// Reports how tunnel sessions end when nobody asked them to.
    /// </summary>
    public interface IVpnSessionEvents
    {
        /// <summary>
        /// An established connection was lost.
        /// </summary>
        event ValueEventHandler<(VpnSession, VpnConnection)> ConnectionBroken;

        /// <summary>
        /// A connection attempt ended before the tunnel was up.
        /// </summary>
        event ValueEventHandler<(VpnSession, VpnConnection)> FailedToConnect;

        /// <summary>
        /// The engine stopped while a session was running.
        /// </summary>
        event ValueEventHandler<(VpnSession, VpnConnection)> UnexpectedDeceased;
    }

    /// <summary>
    /// One run of the tunnel, from the connect request to its end.
    /// </summary>
    public sealed class VpnSession
    {
        public VpnSession(DateTimeOffset started)
        {
            Started = started;
        }

        public DateTimeOffset Started { get; }
    }

    /// <summary>
    /// The connection a session made, named by its location code.
    /// </summary>
    public sealed class VpnConnection
    {
        public VpnConnection(string location)
        {
            Location = location;
        }

        public string Location { get; }
    }

    /// <summary>
    /// Follows the engine's state: a tunnel that goes down without a disconnect request is
    /// broken, and a connect attempt that ends before the tunnel is up has failed.
    /// </summary>
    public sealed class VpnSessionEvents : IVpnSessionEvents
    {
        private readonly object _lock = new object();
        private readonly IVpnEngine _engine;
        private VpnEngineState _state;
        private (VpnSession, VpnConnection) _current;

        public VpnSessionEvents(IVpnEngine engine)
        {
            _engine = Check.NotNull(engine, nameof(engine));
            _state = engine.State;
            engine.StateChanged += OnEngineStateChanged;
        }

        public event ValueEventHandler<(VpnSession, VpnConnection)> ConnectionBroken;

        public event ValueEventHandler<(VpnSession, VpnConnection)> FailedToConnect;

        // The engine runs in this process here, so it cannot stop on its own.
#pragma warning disable CS0067
        public event ValueEventHandler<(VpnSession, VpnConnection)> UnexpectedDeceased;
#pragma warning restore CS0067

        private void OnEngineStateChanged(object sender, ValueEventArgs<VpnEngineState> e)
        {
            VpnEngineState previous;
            (VpnSession, VpnConnection) current;
            lock (_lock)
            {
                previous = _state;
                _state = e.Value;
                if (e.Value == VpnEngineState.Connecting)
                {
                    _engine.GetRequestedLocation(out var countryCode, out _, out var cityCode, out _);
                    var location = cityCode == null ? countryCode : countryCode + "-" + cityCode;
                    _current = (new VpnSession(DateTimeOffset.UtcNow), new VpnConnection(location));
                }
                current = _current;
            }

            if (e.Value != VpnEngineState.Disconnected)
            {
                return;
            }
            if (previous == VpnEngineState.Connected)
            {
                ConnectionBroken?.Invoke(this, new ValueEventArgs<(VpnSession, VpnConnection)>(current));
            }
            else if (previous == VpnEngineState.Connecting)
            {
                FailedToConnect?.Invoke(this, new ValueEventArgs<(VpnSession, VpnConnection)>(current));
            }
        }
    }
}
