using System;
using System.Threading.Tasks;

namespace Foundation.Vpn.BandwidthLimit
{
    /// <summary>
    /// The bandwidth-limit windows: one per UTC day.
    /// </summary>
    public sealed class VpnBandwidthLimitScheduler
    {
        public static VpnBandwidthLimitScheduler Instance { get; } = new VpnBandwidthLimitScheduler();

        private VpnBandwidthLimitScheduler()
        {
        }

        /// <summary>
        /// The start of the window that holds <paramref name="time"/>.
        /// </summary>
        public DateTime GetWindowStart(DateTime time) => time.ToUniversalTime().Date;

        /// <summary>
        /// The time left in the current window, in microseconds.
        /// </summary>
        public Task<double> GetRemainingMicroseconds()
        {
            var now = DateTime.UtcNow;
            var remaining = GetWindowStart(now).AddDays(1) - now;
            return Task.FromResult(remaining.Ticks / 10.0);
        }
    }
}
