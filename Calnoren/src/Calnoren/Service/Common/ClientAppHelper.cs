using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Foundation.Common;
using Platform;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// Starts the client program, which is installed beside the service, in the user's session.
    /// </summary>
    public static class ClientAppHelper
    {
        /// <summary>
        /// The client launcher's file name.
        /// </summary>
        public const string ClientFileName = "Sollavik.exe";

        public static Task StartClientApp()
        {
            return Task.Run(() => StartInUserSession(new string[0]));
        }

        /// <summary>
        /// Arguments with spaces are quoted. Throws when the program cannot be started.
        /// </summary>
        public static void StartInUserSession(string[] args)
        {
            Guard.NotNull(args, nameof(args));
            var folder = Path.GetDirectoryName(typeof(ClientAppHelper).Assembly.Location);
            var arguments = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            UserSession.StartProcess(Path.Combine(folder, ClientFileName), arguments);
        }
    }
}
