using Foundation.Annotations;
using Foundation.Common.Rpc;
using Foundation.Vpn.Sdk;

namespace Foundation.Common.Telemetry
{
    /// <summary>
    /// Registers the tracking intake.
    /// </summary>
    public sealed class TelemetryModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar));
            // TelemetryClient needs ConnectionOptions, so it is registered here too.
            registrar.RegisterSingleton<ConnectionOptions>();
            registrar.RegisterSingleton<TelemetryClient>();
        }
    }
}
