using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.ServiceModel;
using Calnoren.Common.Rpc;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc.Subscription;

namespace Calnoren.Tests.Service
{
    /// <summary>
    /// The operations of IManagementChannel a check calls, synchronous (Mono's proxies cannot call Task operations).
    /// </summary>
    [ServiceContract(Name = "IManagementChannel", CallbackContract = typeof(IManagementEvents))]
    public interface ISynchronousManagementChannel
    {
        /// <summary>
        /// Every operation here must match a service operation by name and signature; this is a
        /// subset of IManagementChannel, made synchronous.
        /// </summary>
        [OperationContract]
        void SubscribeToEvents();

        [OperationContract]
        void UnsubscribeFromEvents();

        [OperationContract]
        SubscriptionStatus InternalSignIn(SignInInfo info);

        [OperationContract]
        SubscriptionStatus InternalSignOut();

        [OperationContract]
        void SetVirtualLocation(string location);

        [OperationContract]
        void ConnectVpn(ConnectionReason reason);

        [OperationContract]
        void ConnectVpnTo(string location, ConnectionReason reason);

        [OperationContract]
        void DisconnectVpn(ConnectionReason reason);

        [OperationContract]
        KeyedValueMetadata[] QueryServiceState(Guid[] keys);
    }

    /// <summary>
    /// A client of the channel at the tests' address that keeps the connection and network events it is sent.
    /// </summary>
    [CallbackBehavior(UseSynchronizationContext = false)]
    public sealed class ChannelClient : IManagementEvents
    {
        public ChannelClient()
        {
            // InstanceContext(this) routes the service's callbacks to this object. The address
            // comes from the ManagementChannelAddress app setting.
            Channel = new DuplexChannelFactory<ISynchronousManagementChannel>(new InstanceContext(this), new NetTcpBinding(SecurityMode.None),
                ConfigurationManager.AppSettings["ManagementChannelAddress"]).CreateChannel();
        }

        public ISynchronousManagementChannel Channel { get; }

        /// <summary>
        /// Callbacks arrive on channel threads while the test reads from its own thread, hence the
        /// concurrent queue.
        /// </summary>
        public ConcurrentQueue<string> Events { get; } = new ConcurrentQueue<string>();

        /// <summary>
        /// This is null until the first state callback. It is written by callbacks and polled by
        /// the tests.
        /// </summary>
        public ConnectionState? LastState { get; private set; }

        /// <summary>
        /// Mono's Close() on a duplex client hangs.
        /// </summary>
        public void Abort() => ((ICommunicationObject)Channel).Abort();

        public void OnConnectionStateChanged(ConnectionState state)
        {
            LastState = state;
            Events.Enqueue(state.ToString());
        }

        /// <summary>
        /// The "Network" prefix keeps network events apart from connection state names in the same
        /// queue.
        /// </summary>
        public void OnNetworkEvent(NetworkEventArgs args) => Events.Enqueue("Network" + args.Event);

        /// <summary>
        /// The remaining callbacks are ignored; they exist only because IManagementEvents requires
        /// them.
        /// </summary>
        public void OnNotification(NotificationMetadata notification) { }
        public void OnMarketingMessage(MarketingMessage message) { }
        public void OnVirtualLocationChanged(string location) { }
        public void OnBandwidthEvent(BandwidthEvent bandwidthEvent) { }
        public void OnBandwidthStatusChanged(BandwidthStatus status) { }
        public void OnTrafficStatisticsChanged(UserTrafficStatistics[] statistics) { }
        public void OnSpeedChanged(double speed) { }
        public void OnBandwidthDataChanged(BandwidthData data) { }
        public void OnSubscriptionChanged(SubscriptionStatus status) { }
        public void OnDeviceHashChanged(string deviceHash) { }
        public void OnTrialwareStatusChanged(TrialwareStatus status) { }
        public void OnUpsellRequested(UpsellRequest request) { }
        public void OnGdprPolicyAcceptedChanged(bool accepted) { }
        public void OnNetworkChanged() { }
        public void EnableIpCalnorenProtocol(bool enable) { }
    }
}
