using System.ServiceModel;
using Foundation.Common.NotificationChannel;
using Foundation.Common.Rpc.Subscription;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The events the service sends to the clients subscribed through the management channel.
    /// </summary>
    public interface IManagementEvents
    {
        /// <summary>
        /// One-way: the service sends without waiting for a reply and gets no result or fault from
        /// the client's handler. The same holds for every event below.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnNotification(NotificationMetadata notification);

        [OperationContract(IsOneWay = true)]
        void OnMarketingMessage(MarketingMessage message);

        [OperationContract(IsOneWay = true)]
        void OnVirtualLocationChanged(string location);

        [OperationContract(IsOneWay = true)]
        void OnBandwidthEvent(BandwidthEvent bandwidthEvent);

        [OperationContract(IsOneWay = true)]
        void OnBandwidthStatusChanged(BandwidthStatus status);

        [OperationContract(IsOneWay = true)]
        void OnTrafficStatisticsChanged(UserTrafficStatistics[] statistics);

        [OperationContract(IsOneWay = true)]
        void OnSpeedChanged(double speed);

        [OperationContract(IsOneWay = true)]
        void OnBandwidthDataChanged(BandwidthData data);

        [OperationContract(IsOneWay = true)]
        void OnSubscriptionChanged(SubscriptionStatus status);

        [OperationContract(IsOneWay = true)]
        void OnDeviceHashChanged(string deviceHash);

        [OperationContract(IsOneWay = true)]
        void OnTrialwareStatusChanged(TrialwareStatus status);

        [OperationContract(IsOneWay = true)]
        void OnUpsellRequested(UpsellRequest request);

        [OperationContract(IsOneWay = true)]
        void OnGdprPolicyAcceptedChanged(bool accepted);

        [OperationContract(IsOneWay = true)]
        void OnConnectionStateChanged(ConnectionState state);

        [OperationContract(IsOneWay = true)]
        void OnNetworkChanged();

        [OperationContract(IsOneWay = true)]
        void OnNetworkEvent(NetworkEventArgs args);

        /// <summary>
        /// Any operation added here must, like these, return void and have no out or ref
        /// parameters, or it cannot stay one-way.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void EnableIpCalnorenProtocol(bool enable);
    }
}
