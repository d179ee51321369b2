using Foundation.Common;

namespace Calnoren.Client.Application
{
    /// <summary>
    /// Turns the client's command line into start options.
    /// </summary>
    public static class CommandLineParser
    {
        /// <summary>
        /// Keeps every argument as given; none is rejected.
        /// </summary>
        public static StartOptions Parse(string[] args)
        {
            return new StartOptions(Guard.NotNull(args, nameof(args)));
        }
    }
}
