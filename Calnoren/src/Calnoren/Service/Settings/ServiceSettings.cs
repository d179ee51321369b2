using System.Configuration;

namespace Calnoren.Service.Settings
{
    /// <summary>
    /// The service's advanced settings (configurable properties), kept in the user's settings file.
    /// </summary>
    internal sealed class ServiceSettings : ApplicationSettingsBase
    {
        public static ServiceSettings Default { get; } = (ServiceSettings)Synchronized(new ServiceSettings());

        /// <summary>
        /// The latency below which a connection counts as optimal.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("150")]
        public int OptimalLatencyMilliseconds => (int)this[nameof(OptimalLatencyMilliseconds)];

        /// <summary>
        /// How many latency samples a network-quality measurement takes when the request names none.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("4")]
        public int NetworkQualitySamples => (int)this[nameof(NetworkQualitySamples)];
    }
}
