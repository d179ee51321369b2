using System.IO;
using System.Runtime.CompilerServices;
using NLog;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Trace points for following the flow of calls in the log.
    /// </summary>
    public static class Diagnostic
    {
        /// <summary>
        /// Trace-logs entry into the calling member, on a logger named after the caller's source file.
        /// </summary>
        public static void Enter([CallerMemberName] string member = null, [CallerFilePath] string file = null)
        {
            LogManager.GetLogger(Path.GetFileNameWithoutExtension(file ?? string.Empty)).Trace("Enter {0}", member);
        }
    }
}
