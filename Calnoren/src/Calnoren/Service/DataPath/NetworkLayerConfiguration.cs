using System;
using Calnoren.Common.Rpc;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.DataPath
{
    /// <summary>
    /// The network-layer settings: the block filter is on while the general settings ask to
    /// prevent IP leaks.
    /// </summary>
    public sealed class NetworkLayerConfiguration : IDisposable
    {
        private readonly object _lock = new object();
        private readonly IDisposable _subscription;
        private bool _blockFilter;

        public NetworkLayerConfiguration([Key("GeneralSettingsData")] IValueProvider<GeneralSettingsData> generalSettings)
        {
            Guard.NotNull(generalSettings, nameof(generalSettings));
            // No settings or no value mean the block filter is off.
            _blockFilter = generalSettings.Value?.PreventIPLeak ?? false;
            // The subscription may stay null when observing isn't possible, hence the null check
            // in Dispose.
            generalSettings.TryObserveValueChanged(OnGeneralSettingsChanged, out _subscription);
        }

        public event ValueEventHandler<bool> BlockFilterChanged;

        public bool BlockFilter
        {
            get { lock (_lock) return _blockFilter; }
        }

        public void Dispose() => _subscription?.Dispose();

        private void OnGeneralSettingsChanged(object sender, ValueEventArgs<GeneralSettingsData> e)
        {
            var blockFilter = e.Value?.PreventIPLeak ?? false;
            lock (_lock)
            {
                // Only a real change raises the event, and it is raised outside the lock with the
                // value just stored.
                if (_blockFilter == blockFilter)
                {
                    return;
                }
                _blockFilter = blockFilter;
            }
            BlockFilterChanged?.Invoke(this, new ValueEventArgs<bool>(blockFilter));
        }
    }
}
