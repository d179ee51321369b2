using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The user's network settings: on which networks the tunnel turns on by itself.
    /// </summary>
    [DataContract]
    public sealed class NetworkSettingsData
    {
        [DataMember]
        public NetworkTrigger AutoOn { get; set; } = new NetworkTrigger();

        /// <summary>
        /// Stages these settings in <paramref name="settings"/>; its Save writes them.
        /// </summary>
        public void ApplyTo(SettingsStore settings)
        {
            settings.Stage(this);
        }
    }

    /// <summary>
    /// The kinds of network that turn the tunnel on.
    /// </summary>
    [DataContract]
    public sealed class NetworkTrigger
    {
        [DataMember]
        public bool Other { get; set; }

        [DataMember]
        public bool SafeWifiHotspots { get; set; }

        [DataMember]
        public bool UnsafeWifiHotspots { get; set; }
    }
}
