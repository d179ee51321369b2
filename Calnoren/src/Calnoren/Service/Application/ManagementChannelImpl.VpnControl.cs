/*
 * Passes connect, reconnect and disconnect requests to the VPN connection service and turns
 * failures into disconnected network events. ConnectTo reports the failure and then rethrows,
 * while Reconnect and InternalDisconnect log the error and swallow it. Both disconnect paths clear
 * the was-connected flag. ConnectOnResumeAsync reads that flag, together with the pre-suspend
 * flag, to decide whether to reconnect to the stored virtual location.
 */
using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common.Rpc;
using Foundation.Common.Threading;
using Foundation.Vpn.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Wcf;
using Calnoren.Service.Configuration;
using JetBrains.Annotations;
using NLog;

namespace Calnoren.Service.Application
{
	///<inheritdoc />
	public partial class ManagementChannelImpl : IManagementChannel, Foundation.Common.IAsyncDisposable
	{
		/// <inheritdoc />
		public async Task ConnectTo(string location, string reason)
		{
			try
			{
				await _vpnConnectionService.ConnectTo(location, reason);
			}
			catch (VpnAdapterException adex)
			{
				// 어댑터 설치 오류의 경우 연결에 실패했다는 메시지를 띄우면 안된다!
				ConnectionFailedState state = Map(adex.AdapterStatus);
				// Sends the failure state mapped from the adapter status with the disconnect
				// event, then rethrows so the caller still sees the original exception.
				HandleNetworkEvent(NetworkEvent.NetworkEventDisconnected, state);
				throw;
			}
			catch (Exception ex)
			{
				HandleNetworkEvent(NetworkEvent.NetworkEventDisconnected);
				throw;
			}
		}

		/// <inheritdoc />
		public async Task Reconnect()
		{
			try
			{
				await _vpnConnectionService.Reconnect();
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to reconnect.");
				HandleNetworkEvent(NetworkEvent.NetworkEventDisconnected);
			}
		}

		/// <inheritdoc />
		public async Task Disconnect(ConnectionReason reason)
		{
			await _vpnConnectionService.Disconnect(MapConnectionReason(reason));
			// The flag is cleared only after the service call returns, so if Disconnect throws,
			// the flag stays set and a later resume can still reconnect.
			_wasConnected.Value = false;
		}

		private async Task InternalDisconnect()
		{
			try
			{
				await _vpnConnectionService.Disconnect("InternalDisconnect");
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Failed to disconnect.");
			}

			// Cleared even when the disconnect failed, so a resume will not reconnect unless the
			// pre-suspend flag is set.
			_wasConnected.Value = false;
		}

		private async Task ConnectOnResumeAsync()
		{
			// The lock serializes resume handling, so two wakeups cannot both start a connection.
			using (await _uiConnectedLock.LockAsync())
			{
				// Short-circuit order means the UI-client wait runs only when the tunnel is down
				// and a prior connection exists.
				if (_vpnConnectionService.IsDisconnected()
					&& (_wasConnected.Value || _wasConnectedBeforeSuspend)
					&& await WaitForUiClientConnected(UiClientConnectTimeout))
				{
					try
					{
						await InternalConnectTo(_virtualLocation.Value, "AutoConnectToExistingConnection");
					}
					catch (Exception ex)
					{
						Logger.Error(ex, "Failed to connect to existing connection after wakeup.", "VirtualLocation");
					}
				}
			}
		}
	}
}
