/*
 * Drives the VPN connection lifecycle for the management channel. Connecting to a location stores
 * it in the general settings and then reconnects. Reconnecting checks the stored location and the
 * user credentials before it connects, and disconnecting releases DNS protection and network
 * monitoring. Each stage is reported to clients through HandleNetworkEvent, which wraps the event
 * for the events broadcaster. The file also maps adapter states and connection reasons, requests
 * upsell banners when subscription status changes, limits the disconnected upsell to once every
 * three days with a registry timestamp, and imports base64 activation vouchers left by the
 * installer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Networking;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Threading;
using Foundation.Common.Tracking;
using Foundation.Vpn.Advanced;
using Foundation.Vpn.BandwidthLimit;
using Foundation.Vpn.Common;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Backend.Tracking;
using Calnoren.Service.Common;
using Calnoren.Service.Configuration;
using Calnoren.Service.Management;
using NLog;
using Foundation.NativeCrashReport;
using Calnoren.Common.Support;
using Calnoren.Service.Support;
using Calnoren.Service.Settings;
using Foundation.Vpn.Sdk;
using Foundation.Premium;

namespace Calnoren.Service.Application
{
    public partial class ManagementChannelImpl: IManagementChannel, IAsyncDisposable
    {

        private async Task InternalConnectTo(string location, string reason)
        {
            // The network is looked up only to fail early with CannotDetectNetworkForLocation when
            // the location is unknown; the settings are not touched in that case.
            var network = _locationsProvider.FindNetworkForLocation(location);
            if (network == null)
                throw new InvalidOperationException(Msg.CannotDetectNetworkForLocation);

            // The handler is detached around SetValue so that saving the location does not
            // invalidate the subscription configuration through OnGeneralSettingsChanged.
            _generalSettings.ValueChanged -= OnGeneralSettingsChanged;
            _generalSettings.SetValue(_generalSettings.Value.With(g => g.CurrentVpnLocationName = location));
            _generalSettings.ValueChanged += OnGeneralSettingsChanged;
            // InternalReconnect reads the location back from the general settings, so the write
            // above must complete first.
            await InternalReconnect().ConfigureAwait(false);
        }

        private async Task InternalReconnect()
        {
            // The checks run in order: a connection object exists, the stored location resolves to
            // a network, and login and password are non-empty. The first failure throws
            // InvalidOperationException before any connect attempt.
            var connection = Connection;
            if (connection == null)
                throw new InvalidOperationException(Msg.CannotDetectVpnConnection);

            var network = _locationsProvider.FindNetworkForLocation(_generalSettings.Value.CurrentVpnLocationName);
            if (network == null)
                throw new InvalidOperationException(Msg.CannotDetectNetworkForLocation);

            var login = _userSettingsManager.Current.Login;
            if (string.IsNullOrEmpty(login))
                throw new InvalidOperationException(Msg.EmptyLogin);

            var password = _userSettingsManager.Current.Password;
            if (string.IsNullOrEmpty(password))
                throw new InvalidOperationException(Msg.EmptyPassword);

            // Transport is TCP when HasCustomPrivacyForwardingBuiltInRules returns false and UDP
            // when it returns true.
            var transport = !HasCustomPrivacyForwardingBuiltInRules() ? VpnTransport.Tcp : VpnTransport.Udp;
            // The reason is always tagged as Reconnecting, including when the call comes from
            // InternalConnectTo.
            await Connect(new ConnectionParameters(_userSettings)
            {
                ConnectionName = _generalSettings.Value.CurrentVpnLocationName,
                NetworkSettingsData = _networkSettings.Value,
                Reason = MapConnectionReason(ConnectionReason.Reconnecting),
                Transport = transport
            }).ConfigureAwait(false);

            // Established is broadcast only after Connect completes without throwing; an exception
            // skips both this event and the monitoring setup.
            HandleNetworkEvent(NetworkEvent.Established);

            SetupNetworkMonitoring();
        }

        private async Task InternalDisconnect(ConnectionReason reason)
        {
            HandleNetworkEvent(NetworkEvent.Disconnecting);

            // The disconnect itself is always performed with ConnectionReason.User; the reason
            // parameter only decides whether the IP protocol flag is switched off on Exit.
            await PerformDisconnect(ConnectionReason.User).ConfigureAwait(false);

            if (reason == ConnectionReason.Exit)
                _eventsBroadcaster.EnableIpCalnorenProtocol(false);

            // DNS protection is stopped only for the three statuses listed; any other status
            // leaves it unchanged.
            switch (_dnsSettingsManager.GetStatus())
            {
                case DnsStatus.DnsProtectCanContinue:
                case DnsStatus.DnsStatusOnlyCALNOREN:
                case DnsStatus.DnsStatusCanContinue:
                    {
                        _dnsSettingsManager.StopProtection();
                        break;
                    }
            }

            CleanupNetworkMonitoring();

            // Disconnected is broadcast last, after DNS protection and network monitoring have
            // been released.
            HandleNetworkEvent(NetworkEvent.Disconnected);
        }

        private void HandleConnectionBroken(object sender, ValueEventArgs<(VpnSession, VpnConnection)> args)
        {
            // A broken connection and an unexpected termination are both reported as
            // NetworkEvent.Broken, with no failed state.
            HandleNetworkEvent(NetworkEvent.Broken);
        }

        private void HandleFailedToConnect(object sender, ValueEventArgs<(VpnSession, VpnConnection)> args)
        {
            // The failed state is left at its default of None here, so this handler carries no
            // adapter detail.
            HandleNetworkEvent(NetworkEvent.Failed);
        }

        private void HandleUnexpectedDeceased(object sender, ValueEventArgs<(VpnSession, VpnConnection)> args)
        {
            HandleNetworkEvent(NetworkEvent.Broken);
        }

        private static ConnectionFailedState Map(NetworkAdapterStatus state)
        {
            // Translates an adapter status into the failure state sent with a network event. For
            // example, UnsupportedWindowsTap maps to the same-named failure state, and every
            // status not listed becomes Unknown.
            switch (state)
            {
                case NetworkAdapterStatus.MultipleOpenVpnConflict:
                    return ConnectionFailedState.MultipleOpenVpnConflict;

                case NetworkAdapterStatus.UnsupportedOpenVpnVersion:
                    return ConnectionFailedState.UnsupportedOpenVpnVersion;

                case NetworkAdapterStatus.UnsupportedWindowsTap:
                    return ConnectionFailedState.UnsupportedWindowsTap;

                case NetworkAdapterStatus.UnsupportedLinuxInternalStack:
                    return ConnectionFailedState.UnsupportedLinuxInternalStack;

                default:
                    return ConnectionFailedState.Unknown;
            }
        }

        private void HandleNetworkEvent(NetworkEvent networkEvent, ConnectionFailedState failedState = ConnectionFailedState.None)
        {
            // failedState defaults to None, so callers that are not reporting a failure need not
            // pass it.
            _eventsBroadcaster.OnNetworkEvent(new NetworkEventArgs { Event = networkEvent, FailedState = failedState });
        }

        private static string MapConnectionReason(ConnectionReason reason)
        {
            // Known reasons become tag strings. Any other value, such as ConnectionReason.Exit, is
            // logged as a warning and passed through as its enum name, here "Exit".
            switch (reason)
            {
                case ConnectionReason.System:
                    return ConnectionReasonTag.System;
                case ConnectionReason.User:
                    return ConnectionReasonTag.User;
                case ConnectionReason.Reconnecting:
                    return ConnectionReasonTag.Reconnecting;
                default:
                    Logger.Warn(Msg.UnknownVpnConnectionReasonType, reason);
                    return reason.ToString();
            }
        }

        private void TrySetupPaidUpsellRequests()
        {
            // Does nothing unless IsPaidOnly returns true. Otherwise it updates the network change
            // manager once, then subscribes so that each subscription change repeats that update
            // and runs the banner logic.
            if (!IsPaidOnly())
                return;

            UpdateNetworkChangeManagerEnabledState();
            _subscriptionProvider.ValueChanged += OnSubscriptionStatusChanged;
        }

        private void TryRequestDisconnectedUpsellNotification()
        {
            // A missing or unreadable timestamp counts as DateTimeOffset.MinValue, so the first
            // call always requests the notification.
            if (!_registryDataContainer.TryRead(LastTimeDisconnectedUpsellDisplayed, out DateTimeOffset lastTimeDisplayed))
                lastTimeDisplayed = DateTimeOffset.MinValue;

            // If the notification was last shown two days ago, 2 < 3 days and the method returns;
            // after four days it requests again.
            if(DateTimeOffset.UtcNow - lastTimeDisplayed < TimeSpan.FromDays(3.0))
                return;

            _upsellRequestsManager.RequestUpsell(UpsellRequest.DisconnectedNotification);

            // The timestamp is written after the request. A failed write is only logged, which
            // leaves the old time in place, so the next call requests again.
            if (!_registryDataContainer.TryWrite(LastTimeDisconnectedUpsellDisplayed, DateTimeOffset.UtcNow))
                Logger.Warn(Msg.FailedToUpdateRegistryDataContainerValue);
        }

        private Task TriggerWebViewJsEvent(string @event, string body)
        {
            // The body is parsed into properties and passed to TrackEvent synchronously; the
            // returned task is already complete.
            IDictionary<string, object> bodyProperties = body.GetProperties();

            TrackEvent(@event, bodyProperties);

            return TaskServices.CompletedTask;
        }

        internal static string ExtractLocationParamFrom(string tag)
        {
            // Returns the second dash-separated segment, so "a-b-c" gives "b". A null, blank or
            // dash-free tag gives Undefined, and "a-" gives an empty string.
            if (string.IsNullOrWhiteSpace(tag))
                return Undefined;

            var parts = tag.Split('-');
            if (parts.Length < 2)
                return Undefined;

            return parts[1];
        }

        private GeneralSettingsData ReadGeneralSettings()
        {
            return _generalSettings.Value;
        }

        private NetworkSettingsData ReadNetworkSettings()
        {
            return _networkSettings.Value;
        }

        private ConfigurablePropertyMetadata[] GetConfigurationProperties()
        {
            // Builds one metadata entry per property from its default value. Each non-null scope
            // type is recorded in _typeCache under its full name so the type can be recovered from
            // the string, and a repeated scope name overwrites the same entry.
            var properties = _configurationManager.GetAllProperties(true).ToImmutableList();
            var result = new List<ConfigurablePropertyMetadata>(properties.Count);

            foreach (var p in properties)
            {
                var scope = p.Scope?.FullName;
                if(scope != null)
                    _typeCache[scope] = p.Scope;

                result.Add(new ConfigurablePropertyMetadata {Scope = scope, Name = p.Name, Value = p.DefaultValue});
            }

            return result.ToArray();
        }

        private async Task UpdateActivationVouchersFromInstaller()
        {
            var dirPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The voucher file sits under the common application data folder, in a path built from
            // the product display name and the two voucher constants.
            var filePath = Path.Combine(dirPath, _productInstance.DisplayName, Vouchers, ActivationVouchers);

            try
            {
                if (!File.Exists(filePath))
                    return;

                using (var actFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, true))
                {
                    using (var reader = new StreamReader(actFileStream))
                    {
                        string line;
                        // Each line is treated as base64-encoded UTF-8 text and tracked as one
                        // installer event.
                        while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                        {
                            var code = string.Empty;

                            // Decoding errors are caught per line, so a malformed line is logged
                            // and the remaining lines are still processed.
                            try
                            {
                                code = Encoding.UTF8.GetString(Convert.FromBase64String(line));

                                TrackInstallerEvent(code);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, Msg.FailedToDecodeLineContentWhenUpdatingActivationVouchersFromInstaller);
                            }
                        }
                    }
                }

                // The file is deleted only after every line has been read. An IOException while
                // opening, reading or deleting is logged with the path, and the file is then not
                // deleted by this call.
                File.Delete(filePath);
            }
            catch (IOException ex)
            {
                Logger.Error(ex, Msg.FailedToProcessFromInstaller, filePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, Msg.FailedToUpdateActivationVouchersFromInstaller);
            }
        }

        private void OnGeneralSettingsChanged(object sender, ValueEventArgs<GeneralSettingsData> args)
        {
            // Any general settings change invalidates the cached subscription configuration;
            // InternalConnectTo detaches this handler while it writes the location.
            _purchaseFacade.InvalidateSubscriptionConfiguration();
        }

        private void OnSubscriptionStatusChanged(object sender, ValueEventArgs<SubscriptionStatus> subscriptionStatus)
        {
            Logger.Trace(CultureInfo.InvariantCulture, Msg.SubscriptionStatusChangedEvent, subscriptionStatus.Value);

            // The network change manager state is refreshed on every status change, before either
            // banner decision.
            UpdateNetworkChangeManagerEnabledState();

            var subscriptionValue = subscriptionStatus.Value;
            // Anonymous accounts get the main banner request. Other accounts get either the
            // grace-period banner or only a trace message, with no request.
            if (subscriptionValue.IsAnonymous)
            {
                Logger.Trace(Msg.IsAnonymousAccountSoRequestBannerUpsell);
                _upsellRequestsManager.TryRequestUpsell(UpsellRequest.MainBannerNotification);
            }
            else
            {
                // The grace-period banner is requested when some package is both expiring soon
                // and has a login grace period activated. An empty package list therefore does not
                // request the banner.
                var loginGracePeriodActivationStatus = subscriptionValue.Packages.Where(EndGracePeriodExpiringSoon)
                                                                        .Any(LoginGracePeriodActivated);

                if (loginGracePeriodActivationStatus)
                {
                    Logger.Trace(Msg.LoginGracePeriodActivatedSoRequestBannerUpsell);
                    _upsellRequestsManager.TryRequestUpsell(UpsellRequest.GracePeriodBannerNotification);
                }
                else
                {
                    Logger.Trace(Msg.NotAnonymousAndLoginGracePeriodNotActivatedSoCancelBanner);
                }
            }
        }
    }
}
