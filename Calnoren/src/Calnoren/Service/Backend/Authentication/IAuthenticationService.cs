using System;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Common.Rpc;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn.Sdk.IoC;

namespace Calnoren.Service.Backend.Authentication
{
    /// <summary>
    /// Signs the device's account in and out, and tells its subscription.
    /// </summary>
    public interface IAuthenticationService
    {
        Task<SubscriptionStatus> SignIn(string login, string password);

        Task<SubscriptionStatus> SignOut();

        /// <summary>
        /// The kept status while it is current, otherwise (or when <paramref name="invalidate"/>) the backend's.
        /// </summary>
        Task<SubscriptionStatus> QuerySubscription(bool invalidate);
    }

    /// <summary>
    /// Asks the backend's sign-in service and keeps each answer in the subscription status value, whose changes
    /// the channel reports.
    /// </summary>
    internal sealed class AuthenticationService : ApiClient, IAuthenticationService
    {
        private readonly IValuable<SubscriptionStatus> _subscription;

        public AuthenticationService(ConnectionOptions options, [Key("SubscriptionStatus")] IValuable<SubscriptionStatus> subscription)
            : base(options, "AuthApi")
        {
            _subscription = Guard.NotNull(subscription, nameof(subscription));
        }

        public async Task<SubscriptionStatus> SignIn(string login, string password)
            => Keep(await CallAsync<SubscriptionStatus>(new { login, password }).ConfigureAwait(false));

        public async Task<SubscriptionStatus> SignOut()
            => Keep(await CallAsync<SubscriptionStatus>(null).ConfigureAwait(false));

        public async Task<SubscriptionStatus> QuerySubscription(bool invalidate)
        {
            var current = _subscription.Value;
            if (!invalidate && current != null && !current.ShouldUpdateDataContract)
            {
                return current;
            }

            return Keep(await CallAsync<SubscriptionStatus>(null).ConfigureAwait(false));
        }

        private SubscriptionStatus Keep(SubscriptionStatus status)
        {
            status.Retrieved = DateTime.UtcNow;
            _subscription.Value = status;
            return status;
        }
    }
}
