using System;
using System.IO;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Premium;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.ServiceDiscovery;
using NLog;

namespace Foundation.Update
{
	/// <summary>
	/// Builds the updater from its parts, shows the update notice when an installer is ready and
	/// starts the periodic check.
	/// </summary>
	public sealed class UpdateConfigurator : IUpdateConfigurator, IDisposable
	{
		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		private const string UpdateInfosKey = "Update.Infos";
		private const string UpdateAttemptsKey = "Update.Attempts";
		/// <summary>
		/// The number of attempts kept in the update history.
		/// </summary>
		private const int AttemptsToKeep = 10;

		private readonly IProductInstance _product;
		private readonly IDataContainer _dataContainer;
		private readonly IUpdateInfoDiscoverer _infoDiscoverer;
		private readonly IUpdateNotificator _updateNotificator;
		private readonly IUserStatus _userStatus;

		public UpdateConfigurator(IProductInstance product, IDataContainer dataContainer,
			IUpdateInfoDiscoverer infoDiscoverer, IUpdateNotificator updateNotificator, IUserStatus userStatus)
		{
			_product = Check.NotNull(product, nameof(product));
			_dataContainer = Check.NotNull(dataContainer, nameof(dataContainer));
			_infoDiscoverer = Check.NotNull(infoDiscoverer, nameof(infoDiscoverer));
			_updateNotificator = Check.NotNull(updateNotificator, nameof(updateNotificator));
			_userStatus = Check.NotNull(userStatus, nameof(userStatus));

			Config = new UpdateConfig
			{
				CurrentVersion = product.Version,
				UpdateFilePath = Path.Combine(product.Config.TempPath, "update.exe"),
				RunElevated = true,
				MaxDownloadUpdateTries = 3,
				PauseBetweenTries = TimeSpan.FromSeconds(10)
			};
		}

		internal UpdateConfig Config { get; }

		/// <summary>
		/// Read by Configure, so a change takes effect only on the next Configure.
		/// </summary>
		internal TimeSpan CheckInterval { get; set; } = TimeSpan.FromHours(4);

		internal Updater Updater { get; private set; }

		public Task Configure()
		{
			// The installer's directory must exist before the download writes into it; nothing
			// happens if it already exists.
			Directory.CreateDirectory(Path.GetDirectoryName(Config.UpdateFilePath));

			var historian = new UpdateHistorian(
				new JsonEnumerableStorage<UpdateInfo>(_dataContainer, UpdateInfosKey),
				new JsonEnumerableStorage<UpdateAttempt>(_dataContainer, UpdateAttemptsKey),
				AttemptsToKeep);
			// Channel, premium state and device hash are captured now; later changes are seen only
			// after Configure runs again.
			var downloader = new UpdateFileDownloader(Config.UpdateFilePath, Config.CurrentVersion,
				_product.Channel.Value, _userStatus.IsPremium, _product.DeviceHash.Value);

			// Disposes the previous updater so repeated Configure calls don't leave two running.
			Updater?.Dispose();
			Updater = new Updater(Config, historian, _infoDiscoverer, downloader,
				new UpdateChecker(historian), new UpdateFileExecutor());
			Updater.UpdateFileReady += OnUpdateFileReady;
			Updater.Start(CheckInterval, false);

			return Task.CompletedTask;
		}

		public void Dispose()
		{
			Updater?.Dispose();
		}

		/// <summary>
		/// Async void: the exception is caught here so a failed notice doesn't escape onto the
		/// thread.
		/// </summary>
		private async void OnUpdateFileReady(object sender, EventArgs e)
		{
			try
			{
				await _updateNotificator.ShowNotification().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Failed to show the update notification");
			}
		}
	}
}
