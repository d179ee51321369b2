/*
 * Runs a hosted service whose management channel is published through a communication host. Start
 * builds the channel and host while holding a single-slot semaphore. It then queues startup work
 * that reads the general settings and may launch the client app. The same semaphore serializes the
 * startup work, the client launch and the host close, because they share the serviceHost and
 * managementChannel fields. Stop races the shutdown (close the host, then dispose the channel)
 * against a timeout, and its outcome completes or faults the Exited task. Windows power, logon and
 * custom-command events are forwarded to the channel or to the client helper.
 */
using Foundation.Common.Threading;
using NLog;
using System;
using Calnoren;
using Calnoren.Common.Wcf;
using Calnoren.Service.Management;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Calnoren.Common.Rpc;
using Calnoren.Service.Application;
using Calnoren.Service.Common;

namespace ServiceRunner;

internal sealed class ServiceApplication
{
   private static readonly NLog.ILogger Logger = LogManager.GetCurrentClassLogger();
   /// <summary>
   /// Completed only by Stop: it gets a null result when shutdown finishes in time and a
   /// TimeoutException when it does not.
   /// </summary>
   private readonly TaskCompletionSource<object> exitedSource = new TaskCompletionSource<object>();
   /// <summary>
   /// The semaphore is not reentrant, so a method holding it must release it before calling another
   /// method that waits on it.
   /// </summary>
   private readonly SemaphoreSlim syncLock = new SemaphoreSlim(1, 1);
   private ICommunicationObject? serviceHost;
   private ManagementChannelImpl? managementChannel;
   /// <summary>
   /// Passed to CloseAsync in HostClose and included in the log entry when that close times out.
   /// </summary>
   private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);
   [MethodImpl(MethodImplOptions.NoInlining)]
   public void Bootstrap()
   {
      Logger.Trace(ProtectedStrings.Get(248));
      // Before Start builds the channel, whose registry initializes the tracking that sends what this keeps.
      Srv.Infrastructure.ExceptionTrackingControls.SetupEarlyTracking();
   }
   public Task Exited
   {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
         return exitedSource.Task;
      }
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   public async Task Start()
   {
      Logger.Trace(ProtectedStrings.Get(6420));
      await syncLock.WaitAsync();
      try
      {
         ChannelEventsBehavior channelEvents = new ChannelEventsBehavior();
         managementChannel = new ManagementChannelImpl(channelEvents);
         // The same channelEvents instance is given to both the channel and the host, so events
         // raised through the host reach this channel.
         serviceHost = await ServiceHostFactory.CreateAsync(managementChannel, new ChannelEventsBehavior[] { channelEvents });
         bool firstRun = managementChannel.FirstRunService.IsFirstInstall || managementChannel.FirstRunService.IsFirstUpdate;
         // Not awaited, so Start returns once the host exists. RunStartupAsync waits on syncLock,
         // which Start still holds, so it cannot read settings until the finally block below
         // releases it.
         _ = Task.Run(() => RunStartupAsync(firstRun));
      }
      catch (Exception exception)
      {
         Logger.Error(exception, ProtectedStrings.Get(6434));
         // The exception reaches the caller, and the finally block still releases the semaphore.
         throw;
      }
      finally
      {
         syncLock.Release();
      }
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   private async Task RunStartupAsync(bool firstRun)
   {
      // Defaults to true, so a failed settings read still launches the client app on a run that is
      // not the first.
      bool runOnWindowsLaunch = true;
      await syncLock.WaitAsync();
      try
      {
         GeneralSettingsData generalSettings = managementChannel.GetGeneralSettings();
         runOnWindowsLaunch = generalSettings.RunOnWindowsLaunch;
      }
      catch (Exception exception)
      {
         Logger.Error(exception, ProtectedStrings.Get(6492));
      }
      finally
      {
         // The lock is released before StartClientAppAsync, which takes it again; holding it here
         // would deadlock. For example, firstRun false with the setting true launches the app,
         // while firstRun true never does.
         syncLock.Release();
      }
      if (!firstRun && runOnWindowsLaunch)
      {
         await StartClientAppAsync();
      }
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   private async Task StartClientAppAsync()
   {
      Logger.Info(ProtectedStrings.Get(6558));
      await syncLock.WaitAsync();
      try
      {
         // Failures are logged and swallowed, so a client launch error never faults the startup
         // task.
         await ClientAppHelper.StartClientApp();
      }
      catch (Exception exception)
      {
         Logger.Error(exception, ProtectedStrings.Get(6674));
      }
      finally
      {
         syncLock.Release();
      }
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   private async Task HostClose()
   {
      await ContextEx.SwitchToThreadPool(false);
      Logger.Trace(ProtectedStrings.Get(6732));
      await syncLock.WaitAsync();
      // The host is null if Start never created it or an earlier close already cleared it. No
      // finally block covers this path, so the lock is released by hand.
      if (serviceHost == null)
      {
         Logger.Warn(ProtectedStrings.Get(6754), ProtectedStrings.Get(6732));
         syncLock.Release();
         return;
      }
      ValueStopwatch valueStopwatch = ValueStopwatch.StartNew();
      try
      {
         await serviceHost.CloseAsync(CloseTimeout);
      }
      catch (ObjectDisposedException ex)
      {
         Logger.Error(ex, CultureInfo.InvariantCulture, ProtectedStrings.Get(6802));
      }
      catch (CommunicationException ex)
      {
         Logger.Error(ex, CultureInfo.InvariantCulture, ProtectedStrings.Get(6856));
         serviceHost.Abort();
      }
      catch (System.TimeoutException ex)
      {
         Logger.Warn(ex, CultureInfo.InvariantCulture, ProtectedStrings.Get(6934), CloseTimeout);
         serviceHost.Abort();
      }
      catch (Exception ex)
      {
         Logger.Error(ex, CultureInfo.InvariantCulture, ProtectedStrings.Get(6856));
         serviceHost.Abort();
      }
      finally
      {
         // The host is aborted and disposed whether the close succeeded or failed. It is then
         // nulled, so a second HostClose takes the early-return path.
         serviceHost.Abort();
         Disposable.TryDispose(serviceHost);
         serviceHost = null;
         Logger.Trace<TimeSpan>(ProtectedStrings.Get(7032), valueStopwatch.Elapsed);
         syncLock.Release();
      }
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   public async Task Stop(TimeSpan timeout)
   {
      Logger.Trace(ProtectedStrings.Get(7084));
      ValueStopwatch valueStopwatch = ValueStopwatch.StartNew();
      Task shutdownTask = Task.Run(ShutdownAsync);
      // If the delay finishes first, the shutdown keeps running in the background while Exited
      // faults and the caller gets the exception. For example, with a 10 s timeout and a 12 s
      // shutdown, Stop throws at 10 s.
      if (await Task.WhenAny(shutdownTask, Task.Delay(timeout)) != shutdownTask)
      {
         System.TimeoutException timeoutException = new System.TimeoutException(ProtectedStrings.Get(7096));
         exitedSource.SafeSetException(timeoutException);
         throw timeoutException;
      }
      Logger.Trace(ProtectedStrings.Get(7150), ProtectedStrings.Get(7084), valueStopwatch.Elapsed);
      // TrySetResult does not throw if the task has already been completed.
      exitedSource.TrySetResult(null);
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   public bool HandlePowerEvent(PowerBroadcastStatus powerStatus)
   {
      Logger.Trace(CultureInfo.InvariantCulture, ProtectedStrings.Get(270), ProtectedStrings.Get(290), powerStatus);
      // Always reports the event as handled.
      managementChannel.HandlePowerEvent(powerStatus);
      return true;
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   public void HandleSessionLogon()
   {
      Logger.Trace(ProtectedStrings.Get(326));
      // Passes false, so a logon launches the client app whenever the setting allows it.
      _ = Task.Run(() => RunStartupAsync(false));
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   public void HandleExternalCommand(int command)
   {
      Logger.Trace(CultureInfo.InvariantCulture, ProtectedStrings.Get(270), ProtectedStrings.Get(366), command);
      string[] arguments = null;
      // Only these three codes produce arguments. Any other code leaves arguments null, and
      // nothing is started.
      switch (command)
      {
         case 129:
            arguments = new string[1]
            {
               ProtectedStrings.Get(412)
            };
            break;
         case 128:
            arguments = new string[1]
            {
               ProtectedStrings.Get(426)
            };
            break;
         case 130:
            arguments = new string[2]
            {
               ProtectedStrings.Get(480),
               ProtectedStrings.Get(522)
            };
            break;
      }
      if (arguments != null)
      {
         // The launch runs on the thread pool, so the command handler returns at once, and launch
         // errors are only logged.
         _ = Task.Run(() =>
         {
            try
            {
               Logger.Info(ProtectedStrings.Get(7182), string.Join(ProtectedStrings.Get(6130), arguments));
               ClientAppHelper.StartInUserSession(arguments);
            }
            catch (Exception exception)
            {
               Logger.Error(exception, ProtectedStrings.Get(7264));
            }
         });
      }
   }
   [MethodImpl(MethodImplOptions.NoInlining)]
   private async Task ShutdownAsync()
   {
      try
      {
         // The host is closed before the channel it serves is disposed.
         await Task.Run(HostClose);
         await managementChannel.DisposeAsync();
      }
      catch (Exception exception)
      {
         // The error is logged and not rethrown, so Stop sees the shutdown finish and still
         // completes Exited normally.
         Logger.Error(exception);
      }
   }
}
