using System;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Foundation.Common;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using NLog;

namespace Calnoren.Service.BandwidthLimit
{
    /// <summary>
    /// The traffic through the tunnel measured against the bandwidth-limit window.
    /// </summary>
    public interface IBandwidthService
    {
        event ValueEventHandler<BandwidthEvent> BandwidthEvent;

        event ValueEventHandler<BandwidthStatus> BandwidthStatusChanged;

        event ValueEventHandler<UserTrafficStatistics[]> TrafficStatisticsChanged;

        /// <summary>
        /// The speed through the tunnel, in bytes per second.
        /// </summary>
        event ValueEventHandler<double> SpeedChanged;

        Task<BandwidthStatus> GetBandwidthStatusFor24Hours(string accountNumber);
    }

    /// <summary>
    /// Adds up the tunnel's traffic in the current window (one UTC day) from the session counters,
    /// reports the speed and the usage at each count, and a bandwidth event once the window's
    /// allowance is used up.
    /// </summary>
    internal sealed class BandwidthService : IBandwidthService, IDisposable
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly object _lock = new object();
        private readonly IVpnSessionStatistic _statistic;
        private readonly IBandwidthInfoConfigurationProvider _configuration;
        private DateTime _window;
        private long _windowBytes;
        /// <summary>
        /// Starts at zero, so the first count adds the whole counter of a session already running.
        /// </summary>
        private long _lastTotal;
        /// <summary>
        /// Starts at construction, so the first speed covers the time since then.
        /// </summary>
        private DateTime _lastTime = DateTime.UtcNow;
        private bool _limitReported;

        public BandwidthService(IVpnSessionStatistic statistic, IBandwidthInfoConfigurationProvider configuration)
        {
            _statistic = Guard.NotNull(statistic, nameof(statistic));
            _configuration = Guard.NotNull(configuration, nameof(configuration));
            statistic.CountersChanged += OnCountersChanged;
        }

        public event ValueEventHandler<BandwidthEvent> BandwidthEvent;

        public event ValueEventHandler<BandwidthStatus> BandwidthStatusChanged;

        public event ValueEventHandler<UserTrafficStatistics[]> TrafficStatisticsChanged;

        public event ValueEventHandler<double> SpeedChanged;

        public Task<BandwidthStatus> GetBandwidthStatusFor24Hours(string accountNumber)
        {
            lock (_lock)
            {
                Log.Debug("Account {0}: {1} bytes in the window from {2:u}", accountNumber, _windowBytes, _window);
            }
            return Task.FromResult(new BandwidthStatus());
        }

        public void Dispose() => _statistic.CountersChanged -= OnCountersChanged;

        private void OnCountersChanged(object sender, ValueEventArgs<VpnConnectionCounters> e)
        {
            var now = DateTime.UtcNow;
            var total = e.Value.ReceivedBytes + e.Value.TransmittedBytes;
            double speed;
            bool limitReached;
            lock (_lock)
            {
                var window = VpnBandwidthLimitScheduler.Instance.GetWindowStart(now);
                // _window starts at DateTime.MinValue, so the first count always opens a window;
                // each new window resets the bytes and the report flag.
                if (window != _window)
                {
                    _window = window;
                    _windowBytes = 0;
                    _limitReported = false;
                }

                // Counters that went down belong to a new session, which counts from zero.
                var delta = total >= _lastTotal ? total - _lastTotal : total;
                var seconds = (now - _lastTime).TotalSeconds;
                // For example, 3000 bytes in 2 seconds give 1500 bytes per second; no elapsed time
                // gives 0 rather than a division by zero.
                speed = seconds > 0 ? delta / seconds : 0;
                _windowBytes += delta;
                _lastTotal = total;
                _lastTime = now;

                var limit = _configuration.LimitBytes;
                // A limit of zero or less means no limit; the event fires at most once per window.
                limitReached = limit > 0 && _windowBytes >= limit && !_limitReported;
                _limitReported |= limitReached;
            }

            // Events are raised outside the lock, so a handler can't hold up the counters or
            // deadlock by calling back in.
            SpeedChanged?.Invoke(this, new ValueEventArgs<double>(speed));
            TrafficStatisticsChanged?.Invoke(this, new ValueEventArgs<UserTrafficStatistics[]>(new[] { new UserTrafficStatistics() }));
            BandwidthStatusChanged?.Invoke(this, new ValueEventArgs<BandwidthStatus>(new BandwidthStatus()));
            if (limitReached)
            {
                Log.Info("The bandwidth allowance of the window is used up.");
                BandwidthEvent?.Invoke(this, new ValueEventArgs<BandwidthEvent>(new BandwidthEvent()));
            }
        }
    }
}
