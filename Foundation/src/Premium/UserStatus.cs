using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Common.Rpc.Subscription;
using Foundation.Vpn.Sdk.IoC;

namespace Foundation.Premium
{
    /// <summary>
    /// The user's standing, kept in the "Premium" data container; premium holds only while the subscription has
    /// a premium package that has not expired.
    /// </summary>
    public sealed class UserStatus : IUserStatus
    {
        private readonly IValueProvider<SubscriptionStatus> _subscription;
        private readonly Valuable<bool> _premium;
        private readonly Valuable<bool> _freeCloudUsed;

        public UserStatus([Key("SubscriptionStatus")] IValueProvider<SubscriptionStatus> subscription, [Container("Premium")] IDataContainer container)
        {
            _subscription = Check.NotNull(subscription, nameof(subscription));
            Check.NotNull(container, nameof(container));
            // The keys come from the property names, so renaming them orphans the stored values.
            _premium = container.CreateValuable(nameof(IsPremium), false);
            _freeCloudUsed = container.CreateValuable(nameof(FreeCloudUsed), false);
        }

        /// <summary>
        /// The stored flag alone is not enough. A missing subscription or package, or a null
        /// HasExpired, all give false.
        /// </summary>
        public bool IsPremium => _premium.Value && _subscription.Value?.FindPackage(PackageId.Premium)?.HasExpired == false;

        public bool FreeCloudUsed
        {
            get => _freeCloudUsed.Value;
            set => _freeCloudUsed.Value = value;
        }

        public Task SetPremium(bool premium)
        {
            // Stores only the flag; the task is already complete.
            _premium.Value = premium;
            return Task.CompletedTask;
        }
    }
}
