using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// Ready-made tasks and waits.
    /// </summary>
    public static class TaskServices
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

        public static Task CompletedTask => Task.CompletedTask;

        /// <summary>
        /// Completes with true once <paramref name="condition"/> holds, or with false when <paramref name="timeout"/> passes first.
        /// </summary>
        public static async Task<bool> WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed >= timeout)
                {
                    return false;
                }
                await Task.Delay(PollInterval).ConfigureAwait(false);
            }
            return true;
        }
    }
}
