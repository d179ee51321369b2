// Stand-in for starting a process in the interactive Windows user's session from the service
// (WTSQueryUserToken / CreateProcessAsUser): here the process is started plainly, as this user.
using System.Diagnostics;

namespace Foundation.Common.Process
{
    /// <summary>
    /// Starts processes for the signed-in user.
    /// </summary>
    public static class ProcessExtensions
    {
        public static void StartProcessAsCurrentUser(string applicationPath, string commandLine)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo(applicationPath, commandLine) { UseShellExecute = false });
        }
    }
}
