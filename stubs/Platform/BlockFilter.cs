// Stand-in for the firewall block filter (the filtering rules that stop traffic outside the
// tunnel): no rule is installed; the filter's inputs are kept and each change of whether it would
// block is logged.
using Foundation.Vpn.Security;
using NLog;

namespace Platform
{
    /// <summary>The block filter stand-in, the innermost block-filter provider.</summary>
    public sealed class BlockFilter : IBlockFilterPropertiesProvider
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly object _lock = new object();
        private bool _isEnabled;
        private bool _wasConnected;

        public bool IsEnabled
        {
            get { lock (_lock) return _isEnabled; }
            set { lock (_lock) Update(value, _wasConnected); }
        }

        public bool WasConnected
        {
            get { lock (_lock) return _wasConnected; }
            set { lock (_lock) Update(_isEnabled, value); }
        }

        private void Update(bool isEnabled, bool wasConnected)
        {
            var wasBlocking = _isEnabled && _wasConnected;
            _isEnabled = isEnabled;
            _wasConnected = wasConnected;
            if (wasBlocking != (isEnabled && wasConnected))
            {
                Log.Info("Block filter {0}", isEnabled && wasConnected ? "armed" : "released");
            }
        }
    }
}
