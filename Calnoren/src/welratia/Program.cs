/*
 * Configures logging, then runs one ServiceApplication either as a console process or under the
 * Windows Service Control Manager. Debug mode is chosen when any argument, upper-cased, equals -?,
 * /?, -D or /D. In that mode the app is bootstrapped and started, stopped on Ctrl+C, and the
 * program waits for its Exited task. Otherwise WindowsService forwards service lifecycle, power,
 * session and custom-command callbacks to the same app. Both paths call Bootstrap before Start and
 * use ExitedTimeout as the stop budget.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Foundation.Common.Debugging;
using Foundation.Common.Diagnostics;
using Foundation.Extensions;
using Calnoren.Common.Support;
using ServiceRunner;
using NLog;

namespace welratia
{
    // ReSharper disable once ClassNeverInstantiated.Global
    internal static class Program
    {
        private static readonly ILogger s_Logger;
        /// <summary>
        /// Stop budget shared by the Ctrl+C handler and StopAsync; the static constructor sets it
        /// to 10 seconds.
        /// </summary>
        private static readonly TimeSpan ExitedTimeout;

        /// <summary>
        /// Evaluated on each access, so every check below queries Quirks again rather than using a
        /// cached value.
        /// </summary>
        private static bool ForceDebug => Quirks.Instance.Get<bool>(Foundation.Product.Client.dalnono_win_srv).Value;

        static Program()
        {
            s_Logger = LogManager.GetCurrentClassLogger();
            ExitedTimeout = TimeSpan.FromSeconds(10);
        }

        public static async Task Main(string[] args)
        {
            Logging.RegisterCustomWrappers();

            GlobalDiagnosticsContext.Set(VariableNames.gdcProductName, typeof(Program).Assembly.GetProductName());

            // .NET diagnostic tracing is configured only when the settings section is actually
            // present in the config file; ForceDebug selects Verbose, otherwise null is passed.
            if (System.Configuration.ConfigurationManager.GetSection(VariableNames.settingsSectionName) is System.Configuration.ConfigurationSection settingsSection &&
                settingsSection.ElementInformation.IsPresent)
            {
                Logging.ConfigureNetDiagnosticLogging(ForceDebug ? (SourceLevels?)SourceLevels.Verbose : null);
            }

            // Forced debug raises every rule to Trace and skips encryption; otherwise encryption
            // is enabled and rule levels are left as configured.
            if (ForceDebug)
            {
                Logging.EnableLevelForAllRules(LogLevel.Trace);
            }
            else
            {
                Logging.EnableEncryption();
            }

            s_Logger.Trace(CultureInfo.InvariantCulture, "Service start: {0}", args != null && args.Length > 0 ? string.Join(" ", args) : "[empty]");

            bool debugMode = false;
            // Upper-casing makes "/d" and "/D" equivalent; one matching argument is enough, and
            // other arguments are ignored.
            foreach (string stringParameter in args.Select(stringParameter => stringParameter.ToUpperInvariant()))
            {
                if (stringParameter is "-?" or "/?" or "-D" or "/D")
                {
                    debugMode = true;
                }
            }

            var app = new ServiceApplication();

            if (debugMode)
            {
                Console.WriteLine(VariableNames.DebugModeMessage);
                s_Logger.Trace("[DEBUG] Running in {0} mode", VariableNames.DebugMode);
                app.Bootstrap();
                await app.Start();
                // The handler is attached only after Start completes, so a Ctrl+C during startup
                // still gets the default console behaviour.
                Console.CancelKeyPress += CancelKeyPressHandler;

                try
                {
                    // Completes when the app has exited; a TimeoutException is logged as a warning
                    // and the program still proceeds to the exit prompt.
                    await app.Exited;
                }
                catch (System.TimeoutException)
                {
                    s_Logger.Warn(VariableNames.TimeoutReachedMessage);
                }

                Console.CancelKeyPress -= CancelKeyPressHandler;
                s_Logger.Info("SERVICE: exited successfully.");
                Console.WriteLine(VariableNames.PressKeyToExitMessage);
                Console.ReadKey();
            }
            else
            {
                s_Logger.Trace("Running in {0} mode", VariableNames.ProdMode);
                ServiceBase.Run(new WindowsService(app));
                s_Logger.Trace("Service stop");
            }

            // Setting Cancel keeps the process alive so Stop can run within ExitedTimeout;
            // exceptions are swallowed because an exception escaping an async void method is not
            // observed by any caller.
            async void CancelKeyPressHandler(object sender, ConsoleCancelEventArgs eventArgs)
            {
                eventArgs.Cancel = true;
                s_Logger.Trace(VariableNames.CancelKeyPressMessage);

                try
                {
                    await app.Stop(ExitedTimeout);
                }
                catch
                {
                    // no-op
                }
            }
        }

        private sealed class WindowsService : ServiceBase
        {
            private readonly ServiceApplication m_Application;

            /// <summary>
            /// These flags make the Service Control Manager deliver shutdown, power and
            /// session-change notifications to the overrides below.
            /// </summary>
            public WindowsService(ServiceApplication app)
            {
                m_Application = app.ThrowIfNull("app");
                CanShutdown = true;
                CanHandlePowerEvent = true;
                CanHandleSessionChangeEvent = true;
            }

            private ServiceApplication Application => m_Application;

            protected override void OnStart(string[] args)
            {
                Application.Bootstrap();
                // Blocks the service thread until Start finishes; StartAsync logs start failures
                // instead of rethrowing them, so OnStart still returns normally.
                StartAsync().GetAwaiter().GetResult();
            }

            protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus) => Application.HandlePowerEvent(powerStatus);

            protected override void OnSessionChange(SessionChangeDescription changeDescription)
            {
                s_Logger.Trace(CultureInfo.InvariantCulture, $"{nameof(OnSessionChange)}, reason: {changeDescription.Reason}, sessionId: {changeDescription.SessionId}");

                // Only logons are forwarded; every other session-change reason is just logged.
                if (changeDescription.Reason == SessionChangeReason.SessionLogon)
                {
                    Application.HandleSessionLogon();
                }
            }

            protected override void OnCustomCommand(int command)
            {
                s_Logger.Trace(CultureInfo.InvariantCulture, "{0}, command: {1}", nameof(OnCustomCommand), command);

                base.OnCustomCommand(command);

                // Forwards only the user-defined control-code range: for example, 130 reaches
                // HandleExternalCommand, while 127 is only logged.
                if (command >= 128 && command <= 255)
                {
                    Application.HandleExternalCommand(command);
                }
            }

            protected override void OnStop()
            {
                s_Logger.Trace("{0}: {1}", nameof(OnStop), VariableNames.ServiceManagerStopsExecution);
                // Stop and shutdown share StopAsync and block until it completes or its timeout is
                // reported.
                StopAsync().GetAwaiter().GetResult();
            }

            protected override void OnShutdown()
            {
                s_Logger.Trace("{0}: {1}", nameof(OnShutdown), VariableNames.ServiceManagerShutsDown);
                StopAsync().GetAwaiter().GetResult();
            }

            private async ValueTask StartAsync()
            {
                try
                {
                    await Application.Start();
                }
                catch (Exception ex)
                {
                    s_Logger.Error(ex, "Failed to start service");
                }
            }

            private async ValueTask StopAsync()
            {
                // Asks the Service Control Manager for the same 10 seconds the stop is allowed, so
                // a slow stop is not treated as hung before the timeout fires. Mono's ServiceBase
                // does not implement the request (mono-service waits for OnStop anyway).
                try { RequestAdditionalTime((int)ExitedTimeout.TotalMilliseconds); } catch (NotImplementedException) { }
                // A timeout is logged as a warning and any other exception as an error; neither
                // propagates, so OnStop and OnShutdown return normally.
                try
                {
                    await Application.Stop(ExitedTimeout);
                }
                catch (System.TimeoutException)
                {
                    s_Logger.Warn(VariableNames.TimeoutReachedMessage);
                }
                catch (Exception ex)
                {
                    s_Logger.Error(ex, "Failed to stop service");
                }
            }
        }
    }
}
