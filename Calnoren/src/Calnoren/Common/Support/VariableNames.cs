using Foundation.Common.Application;

namespace Calnoren.Common.Support
{
    /// <summary>
    /// Names and messages of the service's start.
    /// </summary>
    internal static class VariableNames
    {
        /// <summary>
        /// A const can only take a compile-time constant, so the value of LOG_SETTING_TAG is copied
        /// into this assembly at build time, and changing it there needs a rebuild here.
        /// </summary>
        public const string gdcProductName = ApplicationInfo.LOG_SETTING_TAG;
        public const string settingsSectionName = "system.diagnostics";
        public const string DebugModeMessage = "Running in console mode. Press Ctrl+C to stop.";
        public const string DebugMode = "debug";
        public const string ProdMode = "service";
        public const string TimeoutReachedMessage = "The service did not stop in time.";
        public const string PressKeyToExitMessage = "Press any key to exit.";
        public const string CancelKeyPressMessage = "Ctrl+C pressed, stopping.";
        public const string ServiceManagerStopsExecution = "The service manager stops the service.";
        public const string ServiceManagerShutsDown = "The system shuts down.";
    }
}
