using System;
using System.Threading;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// Helpers for keeping a synchronization context across asynchronous work.
    /// </summary>
    public static class AsyncHelper
    {
        /// <summary>
        /// Pins the current synchronization context: disposing the handle puts it back as the current one.
        /// </summary>
        public static IDisposable FreezeUISynchronizationContext()
        {
            var context = SynchronizationContext.Current;
            return Disposable.Create(() => SynchronizationContext.SetSynchronizationContext(context));
        }
    }
}
