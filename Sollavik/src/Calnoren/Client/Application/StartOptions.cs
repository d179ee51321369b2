using System.Collections.Generic;

namespace Calnoren.Client.Application
{
    /// <summary>
    /// The options the client was started with.
    /// </summary>
    public sealed class StartOptions
    {
        public StartOptions(IReadOnlyList<string> arguments)
        {
            Arguments = arguments;
        }

        /// <summary>
        /// The command-line arguments, in order.
        /// </summary>
        public IReadOnlyList<string> Arguments { get; }
    }
}
