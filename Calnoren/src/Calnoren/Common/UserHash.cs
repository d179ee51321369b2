using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Foundation.Common.Data;
using Foundation.Common.Security;
using NLog;

namespace Calnoren.Common
{
    /// <summary>
    /// The device hash that identifies this install: the SHA-256 of the machine GUID (of the machine name without one).
    /// </summary>
    public static class UserHash
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        public static IValueProvider<string> Provider { get; } = ValueProvider.Create(Compute());

        private static string Compute()
        {
            string machine;
            try
            {
                machine = MachineGuid.Value.ToString("D");
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "No machine GUID; the device hash uses the machine name.");
                machine = Environment.MachineName;
            }

            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(machine)).Select(b => b.ToString("x2")));
            }
        }
    }
}
