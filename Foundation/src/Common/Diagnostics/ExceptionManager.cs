using System;
using System.Collections.Immutable;
using NLog;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Hands every reported exception to the previewers and then to the registered handlers.
    /// </summary>
    public static class ExceptionManager
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replaced as a whole, never changed in place, so Dispatch enumerates a snapshot
        /// unaffected by concurrent add or remove.
        /// </summary>
        private static ImmutableList<Action<ExceptionInfo>> _handlers = ImmutableList<Action<ExceptionInfo>>.Empty;

        /// <summary>
        /// Raised before the handlers run; a previewer may annotate the exception or mark it ignored.
        /// </summary>
        public static event EventHandler<PreviewExceptionEventArgs> PreviewException;

        public static void AddExceptionHandler(Action<ExceptionInfo> handler)
        {
            ImmutableInterlocked.Update(ref _handlers, list => list.Add(handler));
        }

        public static void RemoveExceptionHandler(Action<ExceptionInfo> handler)
        {
            // Removes only the first equal delegate; one added twice runs twice until removed
            // twice.
            ImmutableInterlocked.Update(ref _handlers, list => list.Remove(handler));
        }

        internal static void Dispatch(Exception exception)
        {
            var args = new PreviewExceptionEventArgs(exception);
            // A throwing previewer is logged and dispatch goes on, but previewers after it in the
            // invocation list don't run.
            try
            {
                PreviewException?.Invoke(null, args);
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception previewer failed");
            }

            // Checked only after every previewer has had its turn.
            if (args.Ignore)
            {
                return;
            }

            var info = new ExceptionInfo(args);
            // Each handler is isolated; one failing doesn't stop the rest.
            foreach (var handler in _handlers)
            {
                try
                {
                    handler(info);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception handler failed");
                }
            }
        }
    }
}
