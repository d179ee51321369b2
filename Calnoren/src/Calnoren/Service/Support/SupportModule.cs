using Calnoren.Common.Support;
using Calnoren.Common.Support.Review;
using Calnoren.Common.Support.Zendesk;
using Foundation.Common;
using Foundation.Common.Rpc;
using Foundation.Vpn.Sdk;

namespace Calnoren.Service.Support
{
    /// <summary>
    /// Registers the help centre, the ticket desk and the review intake.
    /// </summary>
    public sealed class SupportModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Guard.NotNull(registrar, nameof(registrar));
            // BackendModule registers ConnectionOptions as well.
            registrar.RegisterSingleton<ConnectionOptions>();
            // SupportApiClient is named as the implementation of three interfaces; keep these
            // registrations together.
            registrar.RegisterSingleton<ISupportChannel, SupportApiClient>();
            registrar.RegisterSingleton<IHelpService, SupportApiClient>();
            registrar.RegisterSingleton<ITicketService, SupportApiClient>();
            registrar.RegisterSingleton<IReviewService, ReviewApiClient>();
        }
    }
}
