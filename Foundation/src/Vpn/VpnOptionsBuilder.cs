using System.Collections.Generic;
using System.Linq;

namespace Foundation.Vpn
{
    /// <summary>
    /// Adds options to the tunnel for one connection.
    /// </summary>
    public interface IVpnConnectionConfigurator
    {
        void ConfigureOptions(VpnOptionsBuilder builder);
    }

    /// <summary>
    /// Collects the per-connection options of the tunnel.
    /// </summary>
    public sealed class VpnOptionsBuilder
    {
        private bool _preventIPLeaks;
        private bool _bypassDomains;
        private IEnumerable<string> _bypassDomainsList = Enumerable.Empty<string>();

        public VpnOptionsBuilder PreventIPLeaks(bool value)
        {
            _preventIPLeaks = value;
            return this;
        }

        public VpnOptionsBuilder BypassDomains(bool value)
        {
            _bypassDomains = value;
            return this;
        }

        /// <summary>
        /// The list is read when the options are built.
        /// </summary>
        public VpnOptionsBuilder BypassDomainsList(IEnumerable<string> domains)
        {
            _bypassDomainsList = domains;
            return this;
        }

        public VpnOptions Build() => new VpnOptions(_preventIPLeaks, _bypassDomains, _bypassDomainsList.ToArray());
    }

    /// <summary>
    /// The options of one tunnel connection.
    /// </summary>
    public sealed class VpnOptions
    {
        public VpnOptions(bool preventIPLeaks, bool bypassDomains, IReadOnlyList<string> bypassDomainsList)
        {
            PreventIPLeaks = preventIPLeaks;
            BypassDomains = bypassDomains;
            BypassDomainsList = bypassDomainsList;
        }

        public bool PreventIPLeaks { get; }

        /// <summary>
        /// Whether the domains of <see cref="BypassDomainsList"/> go around the tunnel.
        /// </summary>
        public bool BypassDomains { get; }

        public IReadOnlyList<string> BypassDomainsList { get; }
    }
}
