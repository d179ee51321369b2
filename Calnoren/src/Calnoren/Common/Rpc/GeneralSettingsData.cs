using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The user's general settings, sent over the channel and kept in the secure store.
    /// </summary>
    [DataContract]
    public sealed class GeneralSettingsData
    {
        /// <summary>
        /// Whether the client starts at logon; true on a fresh install.
        /// </summary>
        [DataMember]
        public bool RunOnWindowsLaunch { get; set; } = true;

        [DataMember]
        public bool PreventIPLeak { get; set; }

        [DataMember]
        public bool BypassDomains { get; set; }

        [DataMember]
        public List<BypassDomainData> BypassDomainsList { get; set; }

        [DataMember]
        public string CurrentVpnLocationName { get; set; }

        /// <summary>
        /// A copy with <paramref name="change"/> applied; this instance stays as it is (the list is shared).
        /// </summary>
        public GeneralSettingsData With(Action<GeneralSettingsData> change)
        {
            var copy = (GeneralSettingsData)MemberwiseClone();
            change(copy);
            return copy;
        }

        /// <summary>
        /// Stages these settings in <paramref name="settings"/>; its Save writes them.
        /// </summary>
        public void ApplyTo(SettingsStore settings)
        {
            settings.Stage(this);
        }
    }

    /// <summary>
    /// A domain that bypasses the tunnel while active.
    /// </summary>
    [DataContract]
    public sealed class BypassDomainData
    {
        [DataMember]
        public bool IsActive { get; set; }

        [DataMember]
        public string Domain { get; set; }
    }
}
