using System;
using System.Threading.Tasks;
using Calnoren.Service.Backend.Authentication;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Backend.Purchase
{
    /// <summary>
    /// Purchases through the premium backend: the plans on offer (kept a day, or until invalidated), payments and
    /// upsell decisions; after each purchase the subscription is asked again, so only the backend makes an
    /// account paid.
    /// </summary>
    public sealed class PurchaseFacade : IDisposable
    {
        private static readonly TimeSpan ConfigurationLifetime = TimeSpan.FromDays(1);

        private readonly ApiClient<IPremiumApi> _client;
        private readonly IAuthenticationService _authentication;
        private readonly IValuable<SubscriptionConfiguration> _configuration;
        /// <summary>
        /// Set from any thread; cleared only after a successful fetch.
        /// </summary>
        private volatile bool _invalidated;

        public PurchaseFacade(
            ConnectionOptions options,
            IAuthenticationService authentication,
            [Key("ManagementChannelImpl.ConfigProvider")] IValuable<SubscriptionConfiguration> configuration)
        {
            _client = new ApiClient<IPremiumApi>(Guard.NotNull(options, nameof(options)));
            _authentication = Guard.NotNull(authentication, nameof(authentication));
            _configuration = Guard.NotNull(configuration, nameof(configuration));
        }

        /// <summary>
        /// With no stored configuration, Retrieved falls back to DateTime.MinValue, so the age
        /// exceeds one day and it counts as outdated.
        /// </summary>
        private bool IsOutdated => _invalidated || DateTime.UtcNow - (_configuration.Value?.Retrieved ?? default) > ConfigurationLifetime;

        /// <summary>
        /// Brings the subscription status up to date.
        /// </summary>
        public Task InitializeFacade() => _authentication.QuerySubscription(false);

        /// <summary>
        /// An outdated configuration is fetched with invalidate set to true.
        /// </summary>
        public Task UpdateSubscriptionConfigurationIfOutdated() => IsOutdated ? QuerySubscriptionConfiguration(true) : Task.CompletedTask;

        public void InvalidateSubscriptionConfiguration() => _invalidated = true;

        public async Task<SubscriptionConfiguration> QuerySubscriptionConfiguration(bool invalidate)
        {
            // Either a forced request or an outdated copy goes to the backend; otherwise the
            // stored value is returned.
            if (!invalidate && !IsOutdated)
            {
                return _configuration.Value;
            }

            var configuration = await _client.InvokeAsync(x => x.QuerySubscriptionConfiguration(invalidate)).ConfigureAwait(false);
            // Stamped before storing so IsOutdated measures age from this fetch.
            configuration.Retrieved = DateTime.UtcNow;
            // If the fetch throws, this line is never reached and the flag stays set, so the next
            // call fetches again.
            _invalidated = false;
            _configuration.Value = configuration;
            return configuration;
        }

        public async Task<PurchaseReceipt> SubmitPayment(string plan, PaymentDetails details)
        {
            var receipt = await _client.InvokeAsync(x => x.SubmitPayment(plan, details)).ConfigureAwait(false);
            // The subscription is asked again only after the backend answers; if that query
            // throws, the caller gets the exception rather than the receipt.
            await _authentication.QuerySubscription(true).ConfigureAwait(false);
            return receipt;
        }

        public async Task<PurchaseReceipt> SubmitUpsellDecision(UpsellProduct product, bool accept)
        {
            var receipt = await _client.InvokeAsync(x => x.SubmitUpsellDecision(product, accept)).ConfigureAwait(false);
            await _authentication.QuerySubscription(true).ConfigureAwait(false);
            return receipt;
        }

        public async Task<bool> HasSubscriptionExpired()
        {
            // Not forced, unlike after a payment.
            var status = await _authentication.QuerySubscription(false).ConfigureAwait(false);
            return status.Status == SubscriptionState.Expired;
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
