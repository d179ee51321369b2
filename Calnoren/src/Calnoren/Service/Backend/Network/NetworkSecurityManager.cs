using System;
using System.Collections.Generic;
using Calnoren.Service.Common;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Vpn;
using Foundation.Vpn.Advanced;
using NLog;

namespace Calnoren.Service.Backend.Network
{
    /// <summary>
    /// Network security while the tunnel is up: DNS protection follows the tunnel when the user
    /// setting allows it; contributes that setting and the security states.
    /// </summary>
    public sealed class NetworkSecurityManager : IUserSettingsProvider, IServiceStatesProvider, IDisposable
    {
        /// <summary>
        /// The user setting that switches DNS protection while connected (on by default).
        /// </summary>
        public static readonly Guid DnsProtectionSettingKey = new Guid("f2eace1c-aa77-4c21-9625-3b6fda1f3482");

        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IVpnEngine _engine;
        private readonly IDnsSettingsManager _dnsSettingsManager;
        /// <summary>
        /// DNS protection is on until the user turns it off.
        /// </summary>
        private readonly UserSetting _dnsProtection = new UserSetting(DnsProtectionSettingKey, true);

        public NetworkSecurityManager(IVpnEngine engine, IDnsSettingsManager dnsSettingsManager)
        {
            _engine = Guard.NotNull(engine, nameof(engine));
            _dnsSettingsManager = Guard.NotNull(dnsSettingsManager, nameof(dnsSettingsManager));
            // Subscribed for the object's lifetime; Dispose removes the handler.
            engine.StateChanged += OnEngineStateChanged;
        }

        IEnumerable<UserSetting> IUserSettingsProvider.Query()
        {
            yield return _dnsProtection;
        }

        IEnumerable<ServiceState> IServiceStatesProvider.Query()
        {
            // Both states are read at each query of their value, not when the states are listed.
            yield return new ServiceState(ServiceStateKey.IsTrafficDiverted,
                ValueProvider.Create<object, bool>(() => _engine.State == VpnEngineState.Connected));
            yield return new ServiceState(ServiceStateKey.IsDnsProtected,
                ValueProvider.Create<object, bool>(() => _dnsSettingsManager.GetStatus() == DnsStatus.DnsStatusOnlyCALNOREN));
        }

        public void Dispose() => _engine.StateChanged -= OnEngineStateChanged;

        /// <summary>
        /// Runs on the engine's event; the catch keeps a DNS failure from reaching whoever raised
        /// it.
        /// </summary>
        private void OnEngineStateChanged(object sender, ValueEventArgs<VpnEngineState> e)
        {
            try
            {
                // Equals treats a missing or non-boolean value as off. Connecting and
                // Disconnecting states change nothing.
                if (e.Value == VpnEngineState.Connected && Equals(_dnsProtection.RebuildValue, true))
                {
                    _dnsSettingsManager.SetProtection(ProtectionType.Command);
                }
                else if (e.Value == VpnEngineState.Disconnected && _dnsSettingsManager.GetStatus() == DnsStatus.DnsStatusOnlyCALNOREN)
                {
                    _dnsSettingsManager.StopProtection();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "DNS protection could not follow the tunnel state {0}.", e.Value);
            }
        }
    }
}
