using Foundation.Annotations;
using Foundation.Common.Rpc;
using Foundation.Vpn.Sdk;

namespace Foundation.Common.NotificationChannel
{
    /// <summary>
    /// Registers the marketing and the notification channels.
    /// </summary>
    public sealed class NotificationChannelModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));
            // The channel services need ConnectionOptions, so it is registered here too.
            registrar.RegisterSingleton<ConnectionOptions>();
            // One service per message type, each with its own timer and seen set.
            registrar.RegisterSingleton<INotificationChannelService<MarketingMessage>, NotificationChannelService<MarketingMessage>>();
            registrar.RegisterSingleton<INotificationChannelService<NotificationMetadata>, NotificationChannelService<NotificationMetadata>>();
        }
    }
}
