using System.Threading.Tasks;
using Foundation.Common.Rpc.Subscription;

namespace Foundation.Common.Rpc
{
    /// <summary>
    /// The premium backend: locations, trial, survey, subscription configuration and purchases.
    /// </summary>
    public interface IPremiumApi
    {
        /// <summary>
        /// The codes of the virtual locations the device's account may use.
        /// </summary>
        Task<string[]> GetAvailableVirtualLocations();

        Task SetVirtualLocation(string location);

        Task<string[]> GetQuickLocations();

        /// <summary>
        /// Puts <paramref name="quickLocation"/> first among the account's quick locations.
        /// </summary>
        Task UpdateQuickLocations(string quickLocation);

        Task<TrialwareInfo> GetTrialwareStatus();

        Task UpdateSurveyMonkeyStatus();

        Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate);

        Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details);

        Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept);
    }

    /// <summary>
    /// The trial terms the backend sets.
    /// </summary>
    public class TrialwareInfo
    {
        /// <summary>
        /// Days the product stays usable while the backend cannot be reached.
        /// </summary>
        public double FailoverDays { get; set; }
    }
}
