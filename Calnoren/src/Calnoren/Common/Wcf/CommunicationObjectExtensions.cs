using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Calnoren.Common.Wcf
{
    /// <summary>
    /// Asynchronous forms of the communication objects' operations.
    /// </summary>
    public static class CommunicationObjectExtensions
    {
        /// <summary>
        /// Closes <paramref name="communicationObject"/> on the thread pool (Mono's ServiceHost fails
        /// in BeginClose); its exceptions (timeout, communication, disposed) come as they are.
        /// </summary>
        public static Task CloseAsync(this ICommunicationObject communicationObject, TimeSpan timeout)
        {
            return Task.Run(() => communicationObject.Close(timeout));
        }
    }
}
