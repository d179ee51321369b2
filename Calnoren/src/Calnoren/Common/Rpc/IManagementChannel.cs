using System;
using System.ServiceModel;
using System.Threading.Tasks;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Foundation.Common.Rpc.Subscription;

namespace Calnoren.Common.Rpc
{
    /// <summary>
    /// The subscription and purchase operations of the management channel.
    /// </summary>
    /// <remarks>
    /// Operations whose method name ends in Async are named explicitly, so that their wire name is
    /// the method name on .NET Framework (which would drop the suffix) as on Mono.
    /// </remarks>
    [ServiceContract]
    public interface IManagementChannel2
    {
        /// <summary>
        /// IManagementChannel inherits these, so they share one contract with
        /// QuerySubscriptionConfiguration and its siblings. Without the explicit Name, .NET
        /// Framework would strip Async and give two operations the same wire name, which WCF
        /// rejects.
        /// </summary>
        [OperationContract(Name = nameof(QuerySubscriptionConfigurationAsync))]
        Task<SubscriptionConfiguration> QuerySubscriptionConfigurationAsync(bool invalidate);

        /// <summary>
        /// The wire name stays SubmitPaymentAsync, distinct from SubmitPayment in
        /// IManagementChannel.
        /// </summary>
        [OperationContract(Name = nameof(SubmitPaymentAsync))]
        Task<PurchaseReceipt> SubmitPaymentAsync(string plan, PaymentDetails details);

        /// <summary>
        /// The wire name stays SubmitUpsellDecisionAsync, distinct from SubmitUpsellDecision.
        /// </summary>
        [OperationContract(Name = nameof(SubmitUpsellDecisionAsync))]
        Task<PurchaseReceipt> SubmitUpsellDecisionAsync(UpsellProduct product, bool accept);
    }

    /// <summary>
    /// The management channel between the client UI and the service.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IManagementEvents))]
    public interface IManagementChannel : IManagementChannel2
    {
        [OperationContract]
        Task<BandwidthStatus> QueryBandwidthFor24Hours();

        [OperationContract]
        Task TrackEvent(string eventName, string eventBody);

        /// <summary>
        /// This is synchronous on the wire, unlike most operations here, so the caller's call
        /// blocks until the service returns.
        /// </summary>
        [OperationContract]
        GeneralSettingsData GetGeneralSettings();

        [OperationContract]
        void SetGeneralSettings(GeneralSettingsData settings);

        [OperationContract]
        NetworkSettingsData GetNetworkSettings();

        [OperationContract]
        void SetNetworkSettings(NetworkSettingsData settings);

        [OperationContract]
        ConfigurablePropertyMetadata[] GetAdvancedConfiguration();

        [OperationContract]
        void UpdateAdvancedConfiguration(ConfigurablePropertyMetadata[] properties);

        /// <summary>
        /// It takes the same keys and gives the same result as GetUserSettings, but synchronously;
        /// each is its own operation.
        /// </summary>
        [OperationContract]
        KeyedValueMetadata[] QueryUserSettings(Guid[] keys);

        [OperationContract]
        void UpdateUserSettings(KeyedValueMetadata[] settings);

        [OperationContract]
        Task<Section[]> GetSections(string locale);

        [OperationContract]
        Task<Vote> CreateVote(Vote vote);

        [OperationContract]
        Task<Article[]> GetArticles(long sectionId, string locale);

        [OperationContract]
        Task<SubmitReviewResponse> SubmitRating(Review review);

        [OperationContract]
        Task<TicketRequest> CreateTicketRequest(TicketRequest ticketRequest);

        [OperationContract]
        Task<ArticleComment> CreateComment(ArticleComment articleComment);

        [OperationContract]
        Task<string[]> GetAvailableVirtualLocations();

        [OperationContract]
        Task<string> GetVirtualLocation();

        [OperationContract]
        Task PreselectVirtualLocation(string location);

        /// <summary>
        /// IManagementEvents is the callback contract here, so this contract needs a binding with
        /// duplex sessions, and events travel back on the caller's session.
        /// </summary>
        [OperationContract]
        void SubscribeToEvents();

        [OperationContract]
        void UnsubscribeFromEvents();

        [OperationContract]
        Task<bool> CheckHeartbeat(bool communicationLayerOnly);

        [OperationContract]
        Task<ApplicationUpdateStatus> GetUpdateStatus();

        [OperationContract]
        Task<UserTrafficStatistics[]> GetUserTrafficStatistics();

        [OperationContract]
        Task<bool> UpdateQuickLocations(string quickLocation);

        [OperationContract]
        Task<double> GetServerLoad();

        [OperationContract]
        Task<string> GetActiveAdapterSSID();

        [OperationContract]
        Task<FirstRunState> GetFirstRunState();

        [OperationContract]
        Task<string[]> GetQuickLocations();

        [OperationContract]
        Task<bool> Update();

        [OperationContract]
        Task PauseAdvertisements();

        [OperationContract]
        Task ResumeAdvertisements();

        [OperationContract]
        Task<TrialwareStatus> GetTrialwareStatus();

        [OperationContract]
        Task<bool> UpdateSurveyMonkeyStatus();

        [OperationContract]
        Task<bool> GetGdprPolicyAccepted();

        [OperationContract]
        Task AcceptGdprPolicy(bool accept);

        [OperationContract]
        Task<UpsellRequest> GetUpsellRequest();

        [OperationContract]
        Task ConfirmUpsellRequest(UpsellRequest request);

        /// <summary>
        /// Its wire name is QuerySubscriptionConfiguration. Operation names must stay unique across
        /// this contract and IManagementChannel2, and the Async twin keeps them unique by naming
        /// itself explicitly.
        /// </summary>
        [OperationContract]
        Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate);

        [OperationContract]
        Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details);

        [OperationContract]
        Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept);

        [OperationContract]
        KeyedValueMetadata[] QueryServiceState(Guid[] keys);

        [OperationContract]
        Task UpdateCurrentLocalization(string code);

        [OperationContract]
        Task<BandwidthData> GetBandwidthData();

        [OperationContract]
        Task<string> GetIPv4Address();

        [OperationContract]
        Task<bool> GetIsInternetConnected();

        [OperationContract]
        string GetVersion();

        [OperationContract]
        string GetDeviceHash();

        [OperationContract]
        TimeSpan GetCurrentLatency();

        [OperationContract]
        KeyedValueMetadata[] GetUserSettingsMetadata();

        [OperationContract]
        Task PreloadCache();

        [OperationContract]
        Task SetConfigurableProperties(ConfigurablePropertyMetadata[] configurableProperties);

        [OperationContract]
        Task<KeyedValueMetadata[]> GetUserSettings(Guid[] keys);

        [OperationContract]
        Task SetUserSettings(KeyedValueMetadata[] entries);

        [OperationContract]
        Task<Section[]> GetHelpSections(string locale);

        /// <summary>
        /// It has the same request and result as CreateVote, exposed under its own operation name.
        /// </summary>
        [OperationContract]
        Task<Vote> SetArticleVote(Vote vote);

        [OperationContract]
        Task<string> GetQuickConnectLocation();

        [OperationContract]
        Task<Article[]> GetArticlesBy(long sectionId, string locale);

        [OperationContract]
        Task<SubmitReviewResponse> SubmitReview(Review review);

        [OperationContract]
        Task<TicketRequest> SubmitTicketRequest(TicketRequest ticketRequest);

        [OperationContract]
        Task<string[]> GetVirtualLocations();

        [OperationContract]
        Task<bool> ChooseQuickConnect(string quickLocation);

        [OperationContract]
        Task SetVirtualLocation(string location);

        [OperationContract]
        Task<UserTrafficStatistics[]> GetUsersTrafficStatistics();

        [OperationContract]
        Task<double> GetBandwidthLimitRemainingMicroseconds();

        // Named explicitly, as in IManagementChannel2.
        [OperationContract(Name = nameof(GetVersionStringAsync))]
        Task<string> GetVersionStringAsync();

        [OperationContract(Name = nameof(QueryFirstRunStateAsync))]
        Task<FirstRunState> QueryFirstRunStateAsync();

        [OperationContract(Name = nameof(ValidateSecretAsync))]
        Task<bool> ValidateSecretAsync();

        [OperationContract(Name = nameof(LogoutAsync))]
        Task LogoutAsync();

        [OperationContract(Name = nameof(LoginAsync))]
        Task LoginAsync();

        [OperationContract(Name = nameof(QueryVpnCertificatePreferencesAsync))]
        Task<string[]> QueryVpnCertificatePreferencesAsync();

        [OperationContract(Name = nameof(GetEnabledAsync))]
        Task<bool> GetEnabledAsync();

        [OperationContract(Name = nameof(QueryTrialwareStatusAsync))]
        Task<TrialwareStatus> QueryTrialwareStatusAsync();

        [OperationContract(Name = nameof(QueryHelpContentLocationAsync))]
        Task<string> QueryHelpContentLocationAsync();

        /// <summary>
        /// These are declared faults: the client receives them as
        /// FaultException&lt;GenericOperationFault&gt; or
        /// FaultException&lt;NoInternetOperationFault&gt; and can tell a missing internet
        /// connection apart from other failures.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        [FaultContract(typeof(NoInternetOperationFault))]
        Task<SubscriptionStatus> InternalSignIn(SignInInfo info);

        /// <summary>
        /// It declares the same faults as InternalSignIn.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(GenericOperationFault))]
        [FaultContract(typeof(NoInternetOperationFault))]
        Task<SubscriptionStatus> InternalSignOut();

        [OperationContract]
        Task<SubscriptionStatus> QuerySubscription(bool invalidate);

        [OperationContract]
        Task ConnectVpn(ConnectionReason reason);

        [OperationContract]
        Task ConnectVpnTo(string location, ConnectionReason reason);

        [OperationContract]
        Task DisconnectVpn(ConnectionReason reason);

        /// <summary>
        /// It takes the reason as a string, unlike ConnectVpnTo, which takes a ConnectionReason.
        /// </summary>
        [OperationContract]
        Task ConnectTo(string location, string reason);

        [OperationContract]
        Task Reconnect();

        /// <summary>
        /// It has the same signature as DisconnectVpn but is a separate operation.
        /// </summary>
        [OperationContract]
        Task Disconnect(ConnectionReason reason);
    }
}
