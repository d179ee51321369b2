using Foundation.Common;
using Foundation.Vpn.Sdk;

namespace Calnoren.Service.Backend
{
    /// <summary>
    /// Registers the upsell requests.
    /// </summary>
    public sealed class UpsellModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Guard.NotNull(registrar, nameof(registrar));
            // One registration; the manager's lifetime is the service's.
            registrar.RegisterSingleton<IUpsellRequestsManager, UpsellRequestsManager>();
        }
    }
}
