using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// An awaitable that continues the awaiting method on a thread-pool thread with no synchronization context.
    /// </summary>
    public struct SwitchToThreadPool : INotifyCompletion
    {
        private readonly bool _alwaysYield;

        // Without alwaysYield (the default value), a caller already on a pool thread with no
        // context continues inline.
        internal SwitchToThreadPool(bool alwaysYield)
        {
            _alwaysYield = alwaysYield;
        }

        public bool IsCompleted =>
            !_alwaysYield && SynchronizationContext.Current == null && Thread.CurrentThread.IsThreadPoolThread;

        public SwitchToThreadPool GetAwaiter()
        {
            return this;
        }

        public void OnCompleted(Action continuation)
        {
            ThreadPool.QueueUserWorkItem(state => ((Action)state)(), continuation);
        }

        public void GetResult()
        {
        }
    }
}
