using System;
using System.Windows;
using Foundation.Common;
using NLog;

namespace Calnoren.Client.Application
{
    /// <summary>
    /// The client application: it runs the message loop until a shutdown is requested.
    /// </summary>
    public sealed class App : System.Windows.Application, IDisposable
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly StartOptions _options;

        public App(StartOptions options)
        {
            _options = Guard.NotNull(options, nameof(options));
            // The app opens no window, so only an explicit Shutdown ends Run.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        /// <summary>
        /// Shuts the app down on its own thread; it may be called from any thread, also before Run.
        /// </summary>
        public void RequestShutdown()
        {
            Log.Info("Shutdown requested.");
            Dispatcher.BeginInvoke(new Action(() => Shutdown()));
        }

        public void Dispose()
        {
            // After Run, Shutdown has already stopped the dispatcher; this releases it when Run was never reached.
            if (!Dispatcher.HasShutdownStarted)
            {
                Dispatcher.InvokeShutdown();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Log.Info("Client started with arguments: {0}", string.Join(" ", _options.Arguments));
        }
    }
}
