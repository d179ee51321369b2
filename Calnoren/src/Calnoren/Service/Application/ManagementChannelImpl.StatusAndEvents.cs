/*
 * Answers status queries from UI clients, relays backend events to every connected client through
 * the shared _eventsBroadcaster, and reacts to system power events. Several query methods log any
 * failure and rethrow it as a fault that carries the root exception's message. Callback channels
 * are registered in and unregistered from the broadcaster, and each change recomputes whether the
 * network-change provider is enabled. On suspend the code records whether traffic was diverted and
 * stops the connection. On resume it reruns login and initialization, serializing both under a
 * lock and waiting at most one second for them.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Networking;
using Foundation.Common.Networking.NetworkInterfaceStatus;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Threading;
using Foundation.Common.Tracking;
using Foundation.Vpn.Common;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Networking;
using Foundation.Premium;
using Calnoren.Common.Rpc;
using Calnoren.Service.Backend.Connection;
using Calnoren.Service.Backend.Purchase;
using Calnoren.Service.Backend.Tracking;
using Calnoren.Service.Backend.VpnConnection;
using Calnoren.Service.Common;
using Calnoren.Service.Management;
using NLog;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// Service implementation of the CALNOREN management WCF interface
    /// </summary>
    public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
    {
        /// <summary>
        /// <see cref="IManagementChannel.UpdateCurrentLocalization" />
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task UpdateCurrentLocalization(string code)
        {
            // Any exception is logged and turned into a fault for the client, so the raw exception
            // does not travel back over the channel.
            try
            {
                // The code is stored as given; this method does no validation of its own.
                _languageCodeIso2.Value = code;
                return TaskServices.CompletedTask;
            }
            catch (Exception e)
            {
                Logger.Error(e, $"An error occured in method: {nameof(UpdateCurrentLocalization)}");
                // GetBaseException follows the InnerException chain to the root cause, so the
                // fault reports the innermost message rather than the wrapper's.
                var originalMessage = e.GetBaseException().Message;
                throw CreateFaultException(nameof(UpdateCurrentLocalization), originalMessage);
            }
        }

        /// <summary>
        /// <see cref="IManagementChannel.GetBandwidthData"/>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<BandwidthData> GetBandwidthData()
        {
            try
            {
                // When no counters are available, the client receives this BandwidthData with RX
                // and TX never assigned rather than an error.
                var result = new BandwidthData();

                // Counters is read once into a local, so the null check and both reads use the
                // same object; RX takes ReceivedBytes and TX takes TransmittedBytes.
                var counters = _vpnSessionStatistic.Counters;
                if (counters != null)
                {
                    result.RX = counters.ReceivedBytes;
                    result.TX = counters.TransmittedBytes;
                }
                
                return Task.FromResult(result);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"An error occured in method: {nameof(GetBandwidthData)}");
                var originalMessage = e.GetBaseException().Message;
                throw CreateFaultException(nameof(GetBandwidthData), originalMessage);
            }
        }

        /// <summary>
        /// <see cref="IManagementChannel.GetIPv4Address"/>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task<string> GetIPv4Address()
        {
            try
            {
                // The lookup runs on the thread pool, and the null-conditional yields a null
                // string when the monitor has no default local address.
                return await Task.Run(() => PlatformServices.NetworkInterfaceStatusMonitor.GetDefaultLocalAddress()?.ToString()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"An error occured in method: {nameof(GetIPv4Address)}");
                var originalMessage = e.GetBaseException().Message;
                throw CreateFaultException(nameof(GetIPv4Address), originalMessage);
            }
        }

        /// <summary>
        /// <see cref="IManagementChannel.GetIsInternetConnected"/>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Task<bool> GetIsInternetConnected()
        {
            try
            {
                // This returns the manager's current flag and does not run a connectivity probe.
                return Task.FromResult(_networkDiscoveryManager.IsConnectedToInternet);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"An error occured in method: {nameof(GetIsInternetConnected)}");
                var originalMessage = e.GetBaseException().Message;
                throw CreateFaultException(nameof(GetIsInternetConnected), originalMessage);
            }
        }

        /// <summary>
        /// <see cref="IManagementChannel.GetVersion"/>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetVersion()
        {
            // There is no try/catch here, so an exception reaches the caller unwrapped, unlike the
            // fault-wrapping methods above.
            return _productInstance.Version.ToString();
        }

        /// <summary>
        /// <see cref="IManagementChannel.GetDeviceHash"/>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDeviceHash()
        {
            return _productInstance.DeviceHash.Value;
        }

        /// <summary>
        /// Only Suspend and ResumeAutomatic trigger work; any other status is only logged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void HandlePowerEvent(PowerBroadcastStatus powerStatus)
        {
            Logger.Info(CultureInfo.InvariantCulture, $"{nameof(HandlePowerEvent)}[{nameof(powerStatus)}={powerStatus}]");

            // The lock serializes power events, so a suspend and a resume cannot interleave their
            // updates to the connection state.
            using (_servicePowerEventsLock.Lock())
            {
                Task changeStateTask = null;
                switch (powerStatus)
                {
                    case PowerBroadcastStatus.Suspend:

                        // Captures the diverted state at suspend time; _wasConnected is reset here
                        // and set back to True only by HandleIsTrafficDivertedChanged when traffic
                        // is diverted again.
                        _wasConnectedBeforeSuspend = _isTrafficDiverted.Value;

                        _wasConnected.Value = Bool.False;

                        // A connection manager is resolved just for this stop; the finally
                        // releases it even if StopConnectionProcess throws, and the null check
                        // covers InitializeConnectionManager throwing before assignment.
                        changeStateTask = Task.Run(async () =>
                        {
                            IConnectionManager connectionManager = null;

                            try
                            {
                                connectionManager = InitializeConnectionManager(ServiceRegistry.Instance);
                                await connectionManager.StopConnectionProcess().ConfigureAwait(false);
                            }
                            finally
                            {
                                if (connectionManager != null)
                                {
                                    await ServiceRegistry.Instance.ReleaseInstance(connectionManager).ConfigureAwait(false);
                                }
                            }
                        });
                        break;

                    case PowerBroadcastStatus.ResumeAutomatic:
                        
                        // Resume reruns login and service initialization on the thread pool.
                        changeStateTask = Task.Run(() => HandleWakeupEvent());
                        break;
                }
                if (changeStateTask != null)
                {
                    Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(HandlePowerEvent)}[Before {nameof(IPowerHandler)} ({nameof(powerStatus)}={powerStatus})]");
                    // The wait lasts at most one second; on timeout the task keeps running in the
                    // background after the lock is released. A task that faults within that second
                    // makes Wait throw an AggregateException.
                    if (changeStateTask.Wait(TimeSpan.FromSeconds(1)))
                    {
                        Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(HandlePowerEvent)}[{nameof(changeStateTask)} Completed ({nameof(powerStatus)}={powerStatus})]");
                        return;
                    }

                    Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(HandlePowerEvent)}[Timeout ({nameof(powerStatus)}={powerStatus})]");
                }
            }
        } 

        /// <summary>
        /// Subscription and client-connected handling run only when AddTarget reports success.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddCallbackChannel(IManagementEvents callback)
        {
            if (_eventsBroadcaster.AddTarget(callback))
            {
                // Hooking Faulted and Closing lets a dropped WCF client remove itself through
                // HandleFaulted or HandleClosing.
                if (callback is ICommunicationObject co)
                {
                    co.Faulted += HandleFaulted;
                    co.Closing += HandleClosing;
                }

                OnClientConnected();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RemoveCallbackChannel(IManagementEvents callback)
        {
            // Teardown is guarded by RemoveTarget's result, so when both Closing and Faulted reach
            // this method, the unsubscribe and disconnect handling run only when the broadcaster
            // reports a removal.
            if (_eventsBroadcaster.RemoveTarget(callback))
            {
                if (callback is ICommunicationObject co)
                {
                    // Unsubscribing stops this channel's later events from calling
                    // RemoveCallbackChannel again.
                    co.Faulted -= HandleFaulted;
                    co.Closing -= HandleClosing;
                }

                OnClientDisconnected();
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnClientConnected()
        {
            UpdateNetworkChangeManagerEnabledState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnClientDisconnected()
        {
            // Resets first-run state before the enabled flag is recomputed for the smaller client
            // set.
            FirstRunService.Reset();
            UpdateNetworkChangeManagerEnabledState();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleTrafficCountersChanged(object sender, ValueEventArgs<VpnConnectionCounters> args)
        {
            // The counters value is deconstructed into received and transmitted bytes, which map
            // to RX and TX.
            var (receivedBytes, transmittedBytes) = args.Value;
            var value = new BandwidthData
            {
                RX = receivedBytes,
                TX = transmittedBytes
            };
            _eventsBroadcaster.OnBandwidthDataChanged(value);
        }

        /// <summary>
        /// As async void, nothing awaits this handler, so every exception must be caught here or it
        /// would escape to the caller's context.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private async void HandleSubscriptionChanged(object sender, ValueEventArgs<SubscriptionStatus> args)
        {
            try
            {
                var value = args.Value;

                //trigger a resend of the premium setting to the firewall on each subscription change
                //      most importantly this fixes PC-2412 and does not need to be persisted since it 
                //      is checked on service start anyway
                UpdatePremiumSetting();

                // Expired clears FreeCloudUsed on the thread pool and awaits it. Valid starts
                // SetPremium without awaiting, so the broadcast below may go out before premium
                // status is set.
                switch (value.Status)
                {
                    case SubscriptionState.Expired:
                    {
                        await Task.Run(() => _userStatus.FreeCloudUsed = false).ConfigureAwait(false);
                        break;
                    }
                    case SubscriptionState.Valid:
                    {
                        Task.Run(async () => await _userStatus.SetPremium(true).ConfigureAwait(false));
                        break;
                    }
                }
                // Clients are notified of every subscription change, including states other than
                // Expired and Valid.
                _eventsBroadcaster.OnSubscriptionChanged(value);
            }
            catch (Exception e)
            {
                Logger.Error(e, $"An error occured in event handler method: {nameof(HandleSubscriptionChanged)}");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleDeviceHashChanged(object sender, ValueEventArgs<string> args)
        {
            _eventsBroadcaster.OnDeviceHashChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsPaidOnly()
        {
            // This returns false when the registry value is missing or unreadable, so paid-only
            // mode is off by default.
            return _registryDataContainer.TryRead(VPN_PAID_ONLY, out bool value) && value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleTrialwareStatusChanged(object sender, ValueEventArgs<TrialwareStatus> args)
        {
            try
            {
                _eventsBroadcaster.OnTrialwareStatusChanged(args.Value);
            }
            catch (Exception x)
            {
                Logger.Error(x, $"{nameof(HandleTrialwareStatusChanged)} failed");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleClientChannelConnected(object sender, EventArgs args)
        {
            //pull the subscription configuration if we're due to do so
            Task.Run(() => _purchaseFacade.InitializeFacade());
            // The two calls run as independent fire-and-forget tasks with no ordering between
            // them, and their exceptions are not observed here.
            Task.Run(() => _purchaseFacade.UpdateSubscriptionConfigurationIfOutdated());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AreUiClientConnected()
        {
            // This is true while at least one callback target is registered.
            return !_eventsBroadcaster.IsTargetCollectionEmpty();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Task<bool> WaitForUiClientConnected(TimeSpan timeout)
        {
            // Polls AreUiClientConnected through TaskServices.WaitUntil for up to the given
            // timeout.
            return TaskServices.WaitUntil(AreUiClientConnected, timeout);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleUpsellRequested(object sender, ValueEventArgs<UpsellRequest> args)
        {
            var request = args.Value;
            Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(HandleUpsellRequested)}[request={request}]");
            _eventsBroadcaster.OnUpsellRequested(request);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleGdprPolicyAcceptedChanged(object sender, ValueEventArgs<Bool> args)
        {
            _eventsBroadcaster.OnGdprPolicyAcceptedChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleClosing(object sender, EventArgs args)
        {
            Logger.Trace($"{nameof(ManagementChannelImpl)}[Closing]");
            // Closing and Faulted record the same tracking event name.
            _eventTracker.Track("Client Closed");
            // Sender is the channel hooked in AddCallbackChannel; the cast throws
            // InvalidCastException for any other sender type.
            RemoveCallbackChannel((IManagementEvents)sender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleFaulted(object sender, EventArgs args)
        {
            Logger.Trace($"{nameof(ManagementChannelImpl)}[Faulted]");
            _eventTracker.Track("Client Closed");
            RemoveCallbackChannel((IManagementEvents)sender);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateNetworkChangeManagerEnabledState()
        {
            // Example: with a client connected, paid-only set and the user not premium, this gives
            // true && (false || false), which is false. With no clients it is false regardless of
            // the other conditions.
            _networkChangePropertiesProvider.IsEnabled = AreUiClientConnected() && (!IsPaidOnly() || _userStatus.IsPremium);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task HandleWakeupEvent()
        {
            // Awaiting the inner task lets a failure in LoginAndInitializeService fault the task
            // that HandlePowerEvent waits on.
            await Task.Run(async () => await LoginAndInitializeService().ConfigureAwait(false));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleIsTrafficDivertedChanged(object sender, ValueEventArgs<bool> args)
        {
            var value = args.Value;
            // _wasConnected only becomes True here; the Suspend branch of HandlePowerEvent resets
            // it.
            _isTrafficDiverted.Value = value;
            if (value)
            {
                _wasConnected.Value = Bool.True;
            }
        }

        /// <summary>
        /// <see cref="IManagementChannel.GetCurrentLatency"/>
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TimeSpan GetCurrentLatency()
        {
            // Returns the latency service's current value directly, without a try/catch.
            return _latencyService.Latency;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IVpnConnectionService InitializeConnectionService(IServiceRegistry serviceRegistry)
        {
            var connectionService = serviceRegistry.GetInstance<IVpnConnectionService>();
            // The handler is attached before the service is returned, so its state changes are
            // forwarded to clients from then on.
            connectionService.ConnectionStateChanged += HandleConnectionStateChanged;
            return connectionService;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleConnectionStateChanged(object sender, ValueEventArgs<ConnectionState> args)
        {
            // Each connection state change is forwarded unchanged to every registered client.
            _eventsBroadcaster.OnConnectionStateChanged(args.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleNetworkChanged(object sender, EventArgs args)
        {
            _eventsBroadcaster.OnNetworkChanged();
        }
    }
}
