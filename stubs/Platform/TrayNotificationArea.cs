// Stand-in for the Windows shell's notification area (tray): refreshing it to drop icons left by a
// dead instance has nothing to act on here, so it only logs.
using NLog;

namespace Calnoren.Client.UI.Auxiliary
{
    /// <summary>
    /// The shell's notification area.
    /// </summary>
    public static class TrayNotificationArea
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public static void Refresh()
        {
            Log.Debug("Notification area refresh requested; there is no tray here.");
        }
    }
}
