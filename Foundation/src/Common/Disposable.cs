using System;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using NLog;

namespace Foundation.Common
{
    /// <summary>
    /// Disposables made from an action, and disposal that never throws.
    /// </summary>
    public static class Disposable
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Runs <paramref name="dispose"/> on the first Dispose only.
        /// </summary>
        public static IDisposable Create(Action dispose)
        {
            return new ActionDisposable(Check.NotNull(dispose, nameof(dispose)));
        }

        /// <summary>
        /// Disposes the object if it is disposable; a failure is logged.
        /// </summary>
        public static void TryDispose(this object value)
        {
            try
            {
                (value as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Dispose of {0} failed.", value.GetType());
            }
        }

        /// <summary>
        /// Disposes the object asynchronously when it can, otherwise synchronously; a failure is logged.
        /// </summary>
        public static async Task TryAsyncDispose(this object value)
        {
            try
            {
                if (value is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                }
                else
                {
                    (value as IDisposable)?.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Asynchronous dispose of {0} failed.", value.GetType());
            }
        }

        private sealed class ActionDisposable : IDisposable
        {
            private Action _dispose;

            public ActionDisposable(Action dispose)
            {
                _dispose = dispose;
            }

            public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
        }
    }
}
