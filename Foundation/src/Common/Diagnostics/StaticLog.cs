using System.Globalization;
using NLog;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Logging for code that keeps no logger of its own.
    /// </summary>
    public static class StaticLog
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public static void Info(string format, params object[] args)
        {
            Log.Info(CultureInfo.InvariantCulture, format, args);
        }
    }
}
