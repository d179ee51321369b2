/*
 * Resumes the VPN connection after a suspend and tears the management channel down. On resume, the
 * code waits for a UI client, then for internet access, and reconnects to the stored virtual
 * location only if the channel was connected before the suspend. Disposal runs only once and
 * releases the parts in a fixed order: locks, the VPN connection service, the backend factory, the
 * events broadcaster, the graceful checker and finally the service registry.
 */
using System;
using Calnoren.Common.Rpc;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Common;
using Foundation.Common.Rpc.Subscription;
using Foundation.Common.Tracking;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Networking;
using Foundation.Vpn;
using System.Globalization;
using Calnoren.Common.Wcf;
using System.ServiceModel;
using Calnoren.Service.Backend.VpnConnection;
using Foundation.Common.Rpc;
using Bool = Foundation.Common.Bool;
using Foundation.Common.Threading;

namespace Calnoren.Service.Application
{
  public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
  {
    async Task InternalOnResume()
    {
      Logger.Trace("Handling resume.");

      try
      {
        // Reconnecting needs a UI client to connect within UiClientConnectTimeout; if none does,
        // the resume is only logged.
        if (await WaitForUiClientConnected(UiClientConnectTimeout))
        {
          if (_wasConnectedBeforeSuspend)
          {
            // The flag is cleared before the reconnect attempt, so a later resume will not retry
            // even if this attempt fails or throws.
            _wasConnectedBeforeSuspend = false;

            Logger.Trace("Waiting for internet connection after resume.");

            if (await _networkDiscoveryManager.WaitForInternetConnection(NetworkAvailabilityTimeout))
            {
              await InternalConnectTo(_virtualLocation.Value, "resume");

              Logger.Trace("Connected after resume.");
            }
            else
            {
              Logger.Error("No internet connection after resume.");
            }
          }
          else
          {
            Logger.Trace("Was not connected before suspend.");
          }
        }
        else
        {
          Logger.Trace("UI client is not connected.");
        }
      }
      catch (Exception e)
      {
        // Any exception, including one from InternalConnectTo, is logged here and not rethrown.
        Logger.Error(e, "Failed to handle resume.");
      }
    }

    public async ValueTask DisposeAsync()
    {
      // Only the first call disposes; Interlocked gives any concurrent or later caller a count
      // above 1, and that caller returns at once.
      if (Interlocked.Increment(ref _disposeCounter) > 1)
        return;

      await ContextEx.SwitchToThreadPool(false);

      Logger.Trace("Disposing management channel.");

      // Awaiting the lock waits for its current holder to finish before the lock is disposed; the
      // power events lock below is handled the same way.
      await _uiConnectedLock.LockAsync();

      _uiConnectedLock.Dispose();

      // The flag is saved here, reads false while teardown runs, and is restored to the saved
      // value at the end.
      var wasConnected = _wasConnected.Value;
      Logger.Trace("Resetting connection flag.");
      _wasConnected.Value = false;
      Logger.Trace("Disposing VPN connection service.");

      await _vpnConnectionService.TryAsyncDispose();
      Logger.Trace("VPN connection service disposed.");

      await _servicePowerEventsLock.LockAsync();

      _servicePowerEventsLock.Dispose();
      Logger.Trace("Disposing backend factory.");

      _backendFactory.Dispose();
      Logger.Trace("Disposing events broadcaster.");

      var isEmpty = await _eventsBroadcaster.IsTargetCollectionEmptyAsync();
      // A non-empty target collection only logs a warning; disposal goes on regardless.
      if (!isEmpty) Logger.Warn(CultureInfo.InvariantCulture, "Events broadcaster is not empty.", "/ManagementChannelImpl/Dispose:FAILED");

      await _eventsBroadcaster.DisposeAsync();
      Logger.Trace("Stopping graceful checker.");

      _gracefulChecker.IsRunning = false;
      Logger.Trace("Restoring connection flag.");

      _wasConnected.Value = wasConnected;

      _serviceRegistry.TryDispose();
      Logger.Trace("Management channel disposed.");
    }
  }
}
