using System;
using System.Threading.Tasks;
using NLog;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// The process-wide way exceptions are logged and handed to <see cref="ExceptionManager"/>.
    /// </summary>
    public static class ExceptionPolicy
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Hooks unhandled and unobserved exceptions; calling it again does not hook them twice.
        /// </summary>
        public static void Setup()
        {
            Teardown();
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        }

        public static void Teardown()
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        }

        /// <summary>
        /// Logs a caught exception and hands it to the exception handlers. Never throws.
        /// </summary>
        public static void ReportException(Exception exception)
        {
            try
            {
                Log.Error(exception, "Reported exception");
                ExceptionManager.Dispatch(exception);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs an exception that a handler could not pass on; it is not dispatched again. Never throws.
        /// </summary>
        public static void ReportException(ExceptionInfo info)
        {
            try
            {
                Log.Error("Unreported exception: {0}", info.StackTrace);
            }
            catch
            {
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject));
            Log.Fatal(exception, "Unhandled exception (terminating: {0})", e.IsTerminating);
            ExceptionManager.Dispatch(exception);
            if (e.IsTerminating)
            {
                LogManager.Flush();
            }
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Unobserved task exception");
            ExceptionManager.Dispatch(e.Exception);
            e.SetObserved();
        }
    }
}
