using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using NLog;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// Extensions for tasks and task sources.
    /// </summary>
    public static class TaskExtensions
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lets the task run on unobserved; a fault is logged instead of surfacing.
        /// </summary>
        public static void IgnoreFault(this Task task)
        {
            task.ContinueWith(t => Log.Debug(t.Exception, "Ignored task fault."),
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Faults the task unless it has already completed; returns whether it did.
        /// </summary>
        public static bool SafeSetException<T>(this TaskCompletionSource<T> source, Exception exception)
        {
            return source.TrySetException(exception);
        }

        /// <summary>
        /// Hands on the task's result as <typeparamref name="TTo"/>; a sequence asked for as an array is copied into one.
        /// </summary>
        public static async Task<TTo> As<TFrom, TTo>(this Task<TFrom> task)
        {
            object result = await task.ConfigureAwait(false);
            if (result == null || result is TTo)
            {
                return (TTo)result;
            }
            var items = ((IEnumerable)result).Cast<object>().ToArray();
            var array = Array.CreateInstance(typeof(TTo).GetElementType(), items.Length);
            Array.Copy(items, array, items.Length);
            return (TTo)(object)array;
        }
    }
}
