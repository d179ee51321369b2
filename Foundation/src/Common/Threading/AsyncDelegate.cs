using System;
using System.Threading.Tasks;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// Binds asynchronous calls to a target that may be missing.
    /// </summary>
    public static class AsyncDelegate
    {
        /// <summary>
        /// The returned call invokes <paramref name="invoke"/> on <paramref name="target"/>, or yields <paramref name="fallback"/> when the target is null.
        /// </summary>
        public static Func<Task<TResult>> Bind<TTarget, TResult>(TTarget target, Func<TTarget, Task<TResult>> invoke, TResult fallback)
            where TTarget : class
        {
            return () => target == null ? Task.FromResult(fallback) : invoke(target);
        }
    }
}
