// Stand-in for DNS protection (forcing the adapters' resolvers to the product's DNS while the
// tunnel is up): no resolver setting is changed; the protection is only kept as a state.
using NLog;

namespace Foundation.Vpn.Advanced
{
    /// <summary>Switches DNS protection on and off.</summary>
    public interface IDnsSettingsManager
    {
        DnsStatus GetStatus();

        void SetProtection(ProtectionType type);

        void StopProtection();
    }

    /// <summary>Which resolvers the machine uses.</summary>
    public enum DnsStatus
    {
        DnsProtectCanContinue,
        DnsStatusOnlyCALNOREN,
        DnsStatusOnlyDHCPorVPN,
        DnsStatusCanContinue,
    }

    /// <summary>How DNS protection is applied.</summary>
    public enum ProtectionType
    {
        Command,
    }

    /// <summary>The DNS protection stand-in.</summary>
    public sealed class DnsSettingsManager : IDnsSettingsManager
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private volatile bool _protected;

        /// <summary>
        /// Only the product's resolvers while protected; otherwise those from DHCP or the VPN.
        /// </summary>
        public DnsStatus GetStatus() => _protected ? DnsStatus.DnsStatusOnlyCALNOREN : DnsStatus.DnsStatusOnlyDHCPorVPN;

        public void SetProtection(ProtectionType type)
        {
            Log.Info("DNS protection on ({0})", type);
            _protected = true;
        }

        public void StopProtection()
        {
            Log.Info("DNS protection off");
            _protected = false;
        }
    }
}
