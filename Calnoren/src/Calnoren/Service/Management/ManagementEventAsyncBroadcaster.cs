using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using Calnoren.Common.Rpc;
using Foundation.Common;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc.Subscription;

namespace Calnoren.Service.Management
{
    /// <summary>
    /// Sends the channel's events to every subscribed client, in order and off the caller's thread.
    /// </summary>
    /// <remarks>
    /// A target added or removed within an operation is also known by the caller's session, as
    /// Mono hands out a new callback proxy at each call.
    /// </remarks>
    public sealed class ManagementEventAsyncBroadcaster : IAsyncDisposable
    {
        private readonly object _lock = new object();
        private readonly List<KeyValuePair<IManagementEvents, string>> _targets = new List<KeyValuePair<IManagementEvents, string>>();
        private Task _pending = Task.CompletedTask;
        private bool _disposed;

        /// <summary>
        /// Raised when sending to a target fails; a target whose channel is gone is then dropped.
        /// </summary>
        public event EventHandler<DispatchExceptionEventArgs> DispatchException;

        /// <returns>False when the target was there already (or the broadcaster is disposed).</returns>
        public bool AddTarget(IManagementEvents target)
        {
            Guard.NotNull(target, nameof(target));
            var session = OperationContext.Current?.SessionId;
            lock (_lock)
            {
                if (_disposed || IndexOf(target, session) >= 0)
                {
                    return false;
                }

                _targets.Add(new KeyValuePair<IManagementEvents, string>(target, session));
                return true;
            }
        }

        /// <returns>False when the target was not there.</returns>
        public bool RemoveTarget(IManagementEvents target)
        {
            var session = OperationContext.Current?.SessionId;
            lock (_lock)
            {
                var index = IndexOf(target, session);
                if (index >= 0)
                {
                    _targets.RemoveAt(index);
                }

                return index >= 0;
            }
        }

        public bool IsTargetCollectionEmpty()
        {
            lock (_lock)
            {
                return _targets.Count == 0;
            }
        }

        /// <summary>
        /// Whether no target is left once the events queued so far are sent.
        /// </summary>
        public async Task<bool> IsTargetCollectionEmptyAsync()
        {
            Task pending;
            lock (_lock)
            {
                pending = _pending;
            }

            await pending.ConfigureAwait(false);
            return IsTargetCollectionEmpty();
        }

        /// <summary>
        /// Sends the events queued so far, then drops every target; later events are not sent.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Task pending;
            lock (_lock)
            {
                _disposed = true;
                pending = _pending;
            }

            await pending.ConfigureAwait(false);
            lock (_lock)
            {
                _targets.Clear();
            }
        }

        public void OnNotification(NotificationMetadata notification) => Send(t => t.OnNotification(notification));

        public void OnMarketingMessage(MarketingMessage message) => Send(t => t.OnMarketingMessage(message));

        public void OnVirtualLocationChanged(string location) => Send(t => t.OnVirtualLocationChanged(location));

        public void OnBandwidthEvent(BandwidthEvent bandwidthEvent) => Send(t => t.OnBandwidthEvent(bandwidthEvent));

        public void OnBandwidthStatusChanged(BandwidthStatus status) => Send(t => t.OnBandwidthStatusChanged(status));

        public void OnTrafficStatisticsChanged(UserTrafficStatistics[] statistics) => Send(t => t.OnTrafficStatisticsChanged(statistics));

        public void OnSpeedChanged(double speed) => Send(t => t.OnSpeedChanged(speed));

        public void OnBandwidthDataChanged(BandwidthData data) => Send(t => t.OnBandwidthDataChanged(data));

        public void OnSubscriptionChanged(SubscriptionStatus status) => Send(t => t.OnSubscriptionChanged(status));

        public void OnDeviceHashChanged(string deviceHash) => Send(t => t.OnDeviceHashChanged(deviceHash));

        public void OnTrialwareStatusChanged(TrialwareStatus status) => Send(t => t.OnTrialwareStatusChanged(status));

        public void OnUpsellRequested(UpsellRequest request) => Send(t => t.OnUpsellRequested(request));

        public void OnGdprPolicyAcceptedChanged(Bool accepted) => Send(t => t.OnGdprPolicyAcceptedChanged(accepted));

        public void OnConnectionStateChanged(ConnectionState state) => Send(t => t.OnConnectionStateChanged(state));

        public void OnNetworkChanged() => Send(t => t.OnNetworkChanged());

        public void OnNetworkEvent(NetworkEventArgs args) => Send(t => t.OnNetworkEvent(args));

        public void EnableIpCalnorenProtocol(bool enable) => Send(t => t.EnableIpCalnorenProtocol(enable));

        private void Send(Action<IManagementEvents> send)
        {
            lock (_lock)
            {
                if (!_disposed)
                {
                    _pending = _pending.ContinueWith(_ => Dispatch(send), TaskScheduler.Default);
                }
            }
        }

        /// <summary>
        /// Compares references: Mono's callback proxies do not even equal themselves.
        /// </summary>
        private int IndexOf(IManagementEvents target, string session)
        {
            var index = _targets.FindIndex(t => ReferenceEquals(t.Key, target));
            return index >= 0 || session == null ? index : _targets.FindIndex(t => t.Value == session);
        }

        private void Dispatch(Action<IManagementEvents> send)
        {
            IManagementEvents[] targets;
            lock (_lock)
            {
                targets = _targets.Select(t => t.Key).ToArray();
            }

            foreach (var target in targets)
            {
                try
                {
                    send(target);
                }
                catch (Exception e)
                {
                    if (e is CommunicationException || e is ObjectDisposedException)
                    {
                        RemoveTarget(target);
                    }

                    DispatchException?.Invoke(this, new DispatchExceptionEventArgs(target, e));
                }
            }
        }
    }

    /// <summary>
    /// A failure to send an event to one target.
    /// </summary>
    public sealed class DispatchExceptionEventArgs : EventArgs
    {
        public DispatchExceptionEventArgs(IManagementEvents source, Exception exception)
        {
            Source = source;
            Exception = exception;
        }

        public IManagementEvents Source { get; }

        public Exception Exception { get; }
    }
}
