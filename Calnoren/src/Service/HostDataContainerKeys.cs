namespace Service
{
    /// <summary>
    /// Keys of the service host's own values in its data container.
    /// </summary>
    internal static class HostDataContainerKeys
    {
        public const string IsRunning = "Host.IsRunning";
    }

    /// <summary>
    /// Sets up the service's logging once.
    /// </summary>
    internal static class LoggerHolder
    {
        private static int _initialized;

        public static void Init()
        {
            if (System.Threading.Interlocked.Exchange(ref _initialized, 1) == 0)
            {
                Foundation.Common.Diagnostics.Logging.RegisterCustomWrappers();
            }
        }
    }
}
