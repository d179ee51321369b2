using Foundation.Annotations;
using Foundation.Common;

namespace Foundation.Vpn.Networking
{
    /// <summary>
    /// Tells whether this machine's traffic currently goes through the tunnel.
    /// </summary>
    public interface INetworkStateAwareness
    {
        event ValueEventHandler<bool> IsTrafficDivertedChanged;
    }

    /// <summary>
    /// Traffic is diverted while the engine's tunnel is up.
    /// </summary>
    public sealed class NetworkStateAwareness : INetworkStateAwareness
    {
        private readonly object _lock = new object();
        private bool _isTrafficDiverted;

        public NetworkStateAwareness(IVpnEngine engine)
        {
            Check.NotNull(engine, nameof(engine));
            // The start value comes from the engine's current state, so the first event raised is
            // always a real change.
            _isTrafficDiverted = engine.State == VpnEngineState.Connected;
            engine.StateChanged += OnEngineStateChanged;
        }

        public event ValueEventHandler<bool> IsTrafficDivertedChanged;

        private void OnEngineStateChanged(object sender, ValueEventArgs<VpnEngineState> e)
        {
            // Connecting and Disconnecting count as not diverted. For example, Connected then
            // Disconnecting raises false, and the following Disconnected raises nothing.
            var diverted = e.Value == VpnEngineState.Connected;
            // Comparing and setting under the lock keeps two concurrent state changes from raising
            // the same value twice. The event is raised outside the lock.
            lock (_lock)
            {
                if (_isTrafficDiverted == diverted)
                {
                    return;
                }
                _isTrafficDiverted = diverted;
            }
            IsTrafficDivertedChanged?.Invoke(this, new ValueEventArgs<bool>(diverted));
        }
    }
}
