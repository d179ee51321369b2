using System;

namespace Calnoren.Common.Wcf
{
    /// <summary>
    /// Events of the channel's host.
    /// </summary>
    public interface IChannelEvents
    {
        /// <summary>
        /// Raised when a client channel opens, with its first message.
        /// </summary>
        event EventHandler ChannelConnected;
    }
}
