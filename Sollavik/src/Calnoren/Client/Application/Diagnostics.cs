using Foundation.Common.Diagnostics;
using NLog;

namespace Calnoren.Client.Application
{
    /// <summary>
    /// The client's diagnostics: exception hooks for the run, and the logs flushed at exit.
    /// </summary>
    public static class Diagnostics
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public static void SetUp()
        {
            ExceptionPolicy.Setup();
            Log.Info("Client diagnostics set up.");
        }

        public static void TearDown()
        {
            Log.Info("Client diagnostics torn down.");
            ExceptionPolicy.Teardown();
            LogManager.Shutdown();
        }
    }
}
