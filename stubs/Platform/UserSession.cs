// Stand-in for starting a process in the interactive Windows user session (WTS session token and
// CreateProcessAsUser from the SYSTEM service): here it is a plain process start.
using System.Diagnostics;
using NLog;

namespace Platform
{
    /// <summary>Starts a program in the user's session (here: a plain process start).</summary>
    public static class UserSession
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public static void StartProcess(string fileName, string arguments)
        {
            Log.Info("Starting {0} {1}", fileName, arguments);
            using (Process.Start(new ProcessStartInfo(fileName, arguments ?? string.Empty) { UseShellExecute = false }))
            {
            }
        }
    }
}
