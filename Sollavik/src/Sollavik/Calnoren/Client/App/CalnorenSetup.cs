#region NuGet and Using Directives

using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;

using Foundation.Common;
using Foundation.Common.Application;
using Foundation.Common.Diagnostics;
using Foundation.Common.Threading;
using Foundation.Extensions;

using Calnoren.Client.Application;
using Calnoren.Client.UI.Auxiliary;

using NLog;

#endregion

namespace Sollavik.Calnoren.Client.App
{
  internal static class CalnorenSetup
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    [STAThread]
    public static void Main(string[] args)
    {
      Logging.RegisterCustomWrappers();

      // This is set before Diagnostics.SetUp so log output during setup already carries the
      // product name.
      GlobalDiagnosticsContext.Set(ApplicationInfo.LOG_SETTING_TAG, typeof(CalnorenSetup).Assembly.GetProductName());

      Diagnostics.SetUp();

      var options = CommandLineParser.Parse(args);

      // A true result means the options were fully handled, so startup stops before the
      // single-instance check.
      if (StartOptionsProcessor.ProcessOptions(options))
      {
        return;
      }

      TrayNotificationArea.Refresh();

      DisableWebBrowserPopUpManagement();

      EnableWebBrowserEmulationMode();

      RunSingleInstance(options);

      Diagnostics.TearDown();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunSingleInstance(StartOptions options)
    {

      try
      {
        bool created;
        // The initial-ownership flag only takes effect when this call creates the mutex; "created"
        // tells whether this process is the first instance.
        using (var mutex = new Mutex(true, MutexName, out created))
        {
          if (created)
          {
            RunApp(options);
          }
          else
          {
            // A second instance only signals the running one, then falls out and exits without
            // starting an app.
            using (var notify = new AppNotify(AppNotify.ClientHubApp))
            {
              notify.NotifyAll();
            }
          }
        }
      }
      catch (WaitHandleCannotBeOpenedException e)
      {
        LOGGER.Error(e, "Another instance of the app appears to be running. This instance will be closed. Mutex Name: {0}", MutexName);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunApp(StartOptions options)
    {

      try
      {
        using (var app = new global::Calnoren.Client.Application.App(options))
        {
          using (var notify = new AppNotify(AppNotify.ClientHubApp))
          {
            // A notification from a later instance triggers the running app's shutdown request.
            notify.RegisterNotificationHandler(app.RequestShutdown);

            app.Run();
          }
        }
      }
      catch (Exception e)
      {
        LOGGER.Error(e, "Error running application.");
        ExceptionPolicy.ReportException(e);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DisableWebBrowserPopUpManagement()
    {
      try
      {
        WebBrowserControl.EnablePopupManagement(false);
      }
      catch (SystemException e)
      {
        ExceptionPolicy.ReportException(e);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void EnableWebBrowserEmulationMode()
    {
      try
      {
        WebBrowserControl.SetEmulationMode(true);
      }
      catch (SystemException e)
      {
        LOGGER.Error(e, "Unable to enable Web Browser emulation mode.");
      }
    }

    private static readonly string MutexName;

    private static readonly ILogger LOGGER;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static CalnorenSetup()
    {
      // The "B" format gives the braced GUID form, and all copies of the app share this fixed
      // name.
      MutexName = Guid.Parse("0EEB70E6-A2F3-4112-AD2E-1228F3385CCA").ToString("B");

      LOGGER = LogManager.GetCurrentClassLogger();
    }
  }
}
