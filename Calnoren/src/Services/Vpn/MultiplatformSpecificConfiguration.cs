/*
 * Applies the general settings, read once from the injected provider, to a VPN options builder:
 * IP-leak prevention, the bypass-domains setting and the list of active bypass domains.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Foundation.Common.Data;
using Foundation.Vpn;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk.IoC;
using Calnoren.Common.Rpc;

namespace Services.Vpn
{
    internal sealed class MultiplatformSpecificConfiguration : IVpnConnectionConfigurator
    {
        private readonly IValueProvider<GeneralSettingsData> generalSettings;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MultiplatformSpecificConfiguration(
            [Key("GeneralSettingsData")]
            IValueProvider<GeneralSettingsData> generalSettings)
        {
            this.generalSettings = generalSettings;
        }

        private IValueProvider<GeneralSettingsData> GeneralSettings
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => generalSettings;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConfigureOptions(VpnOptionsBuilder builder)
        {
            // A null provider or a null value skips all configuration and leaves the builder
            // untouched.
            var generalSettings = GeneralSettings?.Value;

            if (generalSettings != null)
            {
                builder.PreventIPLeaks(generalSettings.PreventIPLeak);
                builder.BypassDomains(generalSettings.BypassDomains);

                // Only active entries contribute their domain; for example, entries a.com (active)
                // and b.com (inactive) yield just a.com. The LINQ query is deferred until it is
                // enumerated.
                var bypassDomains = generalSettings.BypassDomainsList?
                    .Where(d => d.IsActive)
                    .Select(d => d.Domain);

                // A missing list becomes an empty array, so the builder still receives a sequence
                // rather than null.
                builder.BypassDomainsList(
                    bypassDomains 
                    ?? new string[0]
                    );
            }
        }
    }
}
