using Foundation.Annotations;
using Foundation.Common.Rpc;
using Foundation.Vpn.Sdk;

namespace Foundation.Premium
{
    /// <summary>
    /// Registers the user's standing and the quick locations.
    /// </summary>
    public sealed class PremiumModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));
            // UserStatus and QuickLocationsHolder need ConnectionOptions, so it is registered here
            // too.
            registrar.RegisterSingleton<ConnectionOptions>();
            registrar.RegisterSingleton<IUserStatus, UserStatus>();
            registrar.RegisterSingleton<IQuickLocationsHolder, QuickLocationsHolder>();
        }
    }
}
