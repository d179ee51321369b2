using Foundation.Annotations;
using Foundation.Common.Application;
using Foundation.Vpn.Sdk;
using NLog;

namespace Foundation.Common.Logging
{
    /// <summary>
    /// The registry's logging setup; resolving it applies it.
    /// </summary>
    public interface ILoggerConfiguration
    {
    }

    /// <summary>
    /// Puts the running product's name into the log context and logs which product and version start.
    /// </summary>
    public class LoggerConfiguration : ILoggerConfiguration
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public LoggerConfiguration(IProductInstance product)
        {
            Check.NotNull(product, nameof(product));
            GlobalDiagnosticsContext.Set(ApplicationInfo.LOG_SETTING_TAG, product.DisplayName);
            Log.Info("{0} {1}", product.DisplayName, product.Version);
        }
    }
}
