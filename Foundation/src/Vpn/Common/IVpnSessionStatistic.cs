using Foundation.Annotations;
using Foundation.Common;

namespace Foundation.Vpn.Common
{
    /// <summary>
    /// Traffic counters of the current tunnel session.
    /// </summary>
    public interface IVpnSessionStatistic
    {
        /// <summary>
        /// Null until the first session has reported.
        /// </summary>
        VpnConnectionCounters Counters { get; }

        event ValueEventHandler<VpnConnectionCounters> CountersChanged;
    }

    /// <summary>
    /// Bytes received and transmitted through the tunnel since the session began.
    /// </summary>
    public sealed class VpnConnectionCounters
    {
        public VpnConnectionCounters(long receivedBytes, long transmittedBytes)
        {
            ReceivedBytes = receivedBytes;
            TransmittedBytes = transmittedBytes;
        }

        public long ReceivedBytes { get; }

        public long TransmittedBytes { get; }

        public void Deconstruct(out long receivedBytes, out long transmittedBytes)
        {
            receivedBytes = ReceivedBytes;
            transmittedBytes = TransmittedBytes;
        }
    }

    /// <summary>
    /// Keeps the counters the engine last reported.
    /// </summary>
    public sealed class VpnSessionStatistic : IVpnSessionStatistic
    {
        private volatile VpnConnectionCounters _counters;

        public VpnSessionStatistic(IVpnEngine engine)
        {
            Check.NotNull(engine, nameof(engine)).CountersChanged += OnEngineCountersChanged;
        }

        public event ValueEventHandler<VpnConnectionCounters> CountersChanged;

        public VpnConnectionCounters Counters => _counters;

        private void OnEngineCountersChanged(object sender, ValueEventArgs<VpnConnectionCounters> e)
        {
            _counters = e.Value;
            CountersChanged?.Invoke(this, e);
        }
    }
}
