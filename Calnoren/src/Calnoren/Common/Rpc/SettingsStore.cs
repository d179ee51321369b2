using Foundation.Common.Data;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The settings store the settings operations apply to: staged settings are written by Save
    /// into the channel's settings values, the same ones the getters read.
    /// </summary>
    public sealed class SettingsStore
    {
        private readonly object _lock = new object();
        private GeneralSettingsData _general;
        private NetworkSettingsData _network;

        public static SettingsStore Default { get; } = new SettingsStore();

        /// <summary>
        /// Set by the channel when it creates its settings values.
        /// </summary>
        public IValuable<GeneralSettingsData> GeneralSettings { get; set; }

        public IValuable<NetworkSettingsData> NetworkSettings { get; set; }

        internal void Stage(GeneralSettingsData settings)
        {
            lock (_lock)
            {
                _general = settings;
            }
        }

        internal void Stage(NetworkSettingsData settings)
        {
            lock (_lock)
            {
                _network = settings;
            }
        }

        /// <summary>
        /// Writes the staged settings; what is not staged stays as it is.
        /// </summary>
        public void Save()
        {
            GeneralSettingsData general;
            NetworkSettingsData network;
            lock (_lock)
            {
                general = _general;
                network = _network;
                _general = null;
                _network = null;
            }

            if (general != null)
            {
                GeneralSettings.Value = general;
            }

            if (network != null)
            {
                NetworkSettings.Value = network;
            }
        }
    }
}
