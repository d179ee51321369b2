// Stand-in for the product's tunnel engine (the native VPN driver and its adapter): no tunnel is
// brought up. Connecting to a location changes the engine's state and requested location; the
// traffic counted for the "tunnel" is the traffic of this machine's network interfaces while it is
// connected; losing the network breaks the connection.
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using NLog;

namespace Platform
{
    /// <summary>The tunnel engine stand-in.</summary>
    public sealed class VpnEngine : IVpnEngine, IDisposable
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private static readonly TimeSpan CountersInterval = TimeSpan.FromSeconds(1);

        private readonly object _lock = new object();
        private VpnEngineState _state;
        private string _location;
        private Timer _countersTimer;
        private (long Received, long Sent) _countersBase;

        public VpnEngine()
        {
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        public event ValueEventHandler<VpnEngineState> StateChanged;

        public event ValueEventHandler<VpnConnectionCounters> CountersChanged;

        public VpnEngineState State
        {
            get { lock (_lock) return _state; }
        }

        public async Task Connect(string location, VpnOptions options)
        {
            Guard.NotNull(location, nameof(location));
            Guard.NotNull(options, nameof(options));
            lock (_lock)
            {
                _location = location;
            }
            StopCounters();
            SetState(VpnEngineState.Connecting);
            Log.Info("Connecting to {0} (prevent IP leaks: {1}, bypass domains: {2} [{3}])", location,
                options.PreventIPLeaks, options.BypassDomains, string.Join(", ", options.BypassDomainsList));
            await Task.Yield();

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                SetState(VpnEngineState.Disconnected);
                throw new InvalidOperationException("No network is available to carry the tunnel.");
            }

            lock (_lock)
            {
                _countersBase = ReadInterfaceCounters();
                _countersTimer = new Timer(ReportCounters, null, CountersInterval, CountersInterval);
            }
            SetState(VpnEngineState.Connected);
        }

        public Task Disconnect()
        {
            if (State == VpnEngineState.Disconnected)
            {
                return Task.CompletedTask;
            }
            SetState(VpnEngineState.Disconnecting);
            StopCounters();
            SetState(VpnEngineState.Disconnected);
            return Task.CompletedTask;
        }

        public void GetRequestedLocation(out string countryCode, out string countryName, out string cityCode, out string cityName)
        {
            string location;
            lock (_lock)
            {
                location = _location;
            }
            var parts = location?.Split(new[] { '-' }, 2);
            countryCode = parts?[0];
            cityCode = parts?.Length > 1 ? parts[1] : null;
            countryName = RegionName(countryCode);
            // The stand-in knows no city names.
            cityName = null;
        }

        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            StopCounters();
        }

        private static string RegionName(string countryCode)
        {
            try
            {
                return countryCode == null ? null : new RegionInfo(countryCode).EnglishName;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private static (long Received, long Sent) ReadInterfaceCounters()
        {
            try
            {
                var statistics = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(i => i.GetIPv4Statistics())
                    .ToList();
                return (statistics.Sum(s => s.BytesReceived), statistics.Sum(s => s.BytesSent));
            }
            catch (Exception ex) when (ex is NetworkInformationException || ex is NotImplementedException || ex is NotSupportedException)
            {
                Log.Debug(ex, "Interface counters are not available.");
                return (0, 0);
            }
        }

        private void ReportCounters(object state)
        {
            var (received, sent) = ReadInterfaceCounters();
            (long Received, long Sent) countersBase;
            lock (_lock)
            {
                countersBase = _countersBase;
            }
            var counters = new VpnConnectionCounters(Math.Max(0, received - countersBase.Received), Math.Max(0, sent - countersBase.Sent));
            CountersChanged?.Invoke(this, new ValueEventArgs<VpnConnectionCounters>(counters));
        }

        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable && State == VpnEngineState.Connected)
            {
                Log.Warn("The network is gone; the tunnel is broken.");
                StopCounters();
                SetState(VpnEngineState.Disconnected);
            }
        }

        private void StopCounters()
        {
            lock (_lock)
            {
                _countersTimer?.Dispose();
                _countersTimer = null;
            }
        }

        private void SetState(VpnEngineState state)
        {
            lock (_lock)
            {
                if (_state == state)
                {
                    return;
                }
                _state = state;
            }
            Log.Info("Engine state: {0}", state);
            StateChanged?.Invoke(this, new ValueEventArgs<VpnEngineState>(state));
        }
    }
}
