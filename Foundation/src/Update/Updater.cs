/*
 * Periodically looks for a newer application version, downloads and verifies its update file,
 * records every attempt in the historian, and later runs the verified file. Start cancels any
 * earlier loop and launches CheckUpdateRegularly, which waits one interval and then calls
 * CheckForUpdate. CheckForUpdate skips versions that are not newer, or that failed badly before,
 * and otherwise downloads with retries, verifies the file, saves the info and raises
 * UpdateFileReady. RunUpdate depends on that saved info; if it fails, it records the attempt,
 * clears stored infos and the file, and rethrows.
 */
using Foundation.Annotations;
using Foundation.Extensions;
using Foundation.Vpn;
using Foundation.Vpn.ServiceDiscovery;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;

namespace Foundation.Update
{
	internal sealed class Updater : IUpdater, IDisposable
	{
		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		public EventHandler UpdateFileReady { get; set; }

		private readonly IUpdateHistorian _updateHistorian;
		private readonly IUpdateInfoDiscoverer _infoDiscoverer;
		private readonly IUpdateFileDownloader _updateFileDownloader;
		private readonly IUpdateChecker _updateChecker;
		private readonly IUpdateFileExecutor _updateFileExecutor;
		private readonly UpdateConfig _updateConfig;

		private CancellationTokenSource _cts;
		/// <summary>
		/// Zero while idle and one while CheckForUpdate runs; it is set by compare-exchange and
		/// reset in that method's finally block.
		/// </summary>
		private int _checking;

		[SuppressMessage("ReSharper", "HeapView.ObjectAllocation.Evident", Justification = "Acceptable in constructor")]
		[SuppressMessage("ReSharper", "HeapView.DelegateAllocation", Justification = "Acceptable in constructor")]
		public Updater(
			[NotNull] UpdateConfig updateConfig,
			[NotNull] IUpdateHistorian updateHistorian,
			[NotNull] IUpdateInfoDiscoverer infoDiscoverer,
			[NotNull] IUpdateFileDownloader updateFileDownloader,
			[NotNull] IUpdateChecker updateChecker,
			[NotNull] IUpdateFileExecutor updateFileExecutor)
		{
			_updateConfig = Check.NotNull(updateConfig, nameof(updateConfig));
			_updateHistorian = Check.NotNull(updateHistorian, nameof(updateHistorian));
			_infoDiscoverer = Check.NotNull(infoDiscoverer, nameof(infoDiscoverer));
			_updateFileDownloader = Check.NotNull(updateFileDownloader, nameof(updateFileDownloader));
			_updateChecker = Check.NotNull(updateChecker, nameof(updateChecker));
			_updateFileExecutor = Check.NotNull(updateFileExecutor, nameof(updateFileExecutor));

			Log.Trace("Updater created");
		}

		public void Start(TimeSpan interval, bool once)
		{
			// Cancelling the previous source ends the earlier loop, either through Task.Delay
			// throwing or through the loop condition.
			if (_cts != null)
			{
				_cts.Cancel();
				_cts.Dispose();
				_cts = null;
			}

			_cts = new CancellationTokenSource();

			// Not awaited, so Start returns at once while checks continue in the background; the
			// loop catches its own exceptions.
			CheckUpdateRegularly(interval, once, _cts.Token);
		}

		/// <summary>
		/// Any exception from CheckUpdate maps to false and is logged only at trace level.
		/// </summary>
		public async Task<bool> IsUpdateReady()
		{
			try
			{
				await _updateChecker
					.CheckUpdate(_updateConfig);

				return true;
			}
			catch (Exception e)
			{
				Log.Trace(e);
				return false;
			}
		}

		[SuppressMessage("ReSharper", "HeapView.BoxingAllocation", Justification = "May allocate on exception")]
		public async Task RunUpdate()
		{
			// Starts as default so the catch can still record an attempt when the failure happens
			// before any update info is found.
			Version toVersion = default;
			try
			{
				var updateInfo = GetLastUpdateInfo();
				if (updateInfo == null)
				{
					throw new UpdateException(UpdateError.NoUpdateInfo);
				}

				toVersion = updateInfo.Version;

				await _updateChecker
					.CheckUpdateFile(_updateConfig, updateInfo)
					.ConfigureAwait(false);

				_updateFileExecutor.RunUpdate(
					_updateConfig.UpdateFilePath,
					_updateConfig.RunElevated);
			}
			catch (Exception error)
			{
				AddFailedAttempt(toVersion, error);
				// Removing the stored info and file makes the next check download the update
				// again.
				DeleteUpdateFile();
				throw;
			}
		}

		private void DeleteUpdateFile()
		{
			_updateHistorian.ClearUpdateInfos();
			_updateFileDownloader.DeleteUpdateFile();
		}

		private async Task CheckUpdateRegularly(TimeSpan interval, bool once, CancellationToken token)
		{
			Log.Trace($"Checking updates with interval {interval}, {(once ? "once" : "rules applies")}");

			do
			{
				try
				{
					// The first check comes one full interval after Start. When once is true, the
					// body runs a single time whatever the outcome.
					await Task.Delay(interval, token);
					var result = await CheckForUpdate(token);
					Log.Trace($"CheckForUpdate returned {result}");
				}
				catch (TaskCanceledException e)
				{
					Log.Trace(e, "Cancelled");
				}
				catch (Exception e)
				{
					Log.Trace(e, "An error occurred, ignoring (retry in the next iteration)");
				}
			} while (!once && !token.IsCancellationRequested);
		}

		internal async Task<CheckUpdateResult> CheckForUpdate(CancellationToken cancellationToken)
		{
			// Only one check runs at a time. A concurrent caller returns before the try block, so
			// only the caller that set the flag reaches the decrement.
			if (Interlocked.CompareExchange(ref _checking, 1, 0) == 1)
			{
				return CheckUpdateResult.AlreadyChecking;
			}

			try
			{
				Log.Trace("Check update");

				var updateInfo = await _infoDiscoverer
					.QueryUpdateInfo(cancellationToken)
					.ConfigureAwait(false);

				if (updateInfo == null)
				{
					Log.Trace("No update info discovered");
					return CheckUpdateResult.NoUpdateInfo;
				}

				// An equal version also counts as old, so 2.0 offered while running 2.0 is
				// skipped.
				if (updateInfo.Version <= _updateConfig.CurrentVersion)
				{
					Log.Trace($"Discovered old version {updateInfo.Version}, current version {_updateConfig.CurrentVersion}");
					return CheckUpdateResult.UpdateIsOld;
				}

				var lastAttempt = _updateHistorian.GetLastUpdateAttempt();
				// Skips the download when the last attempt was from this same current version to
				// this same target and ended with an UpdateError ordered at or after
				// FileChecksumMismatch.
				if (lastAttempt != null &&
					lastAttempt.OldVersion == _updateConfig.CurrentVersion &&
					lastAttempt.UpdateVersion == updateInfo.Version &&
					lastAttempt.LastError >= UpdateError.FileChecksumMismatch)
				{
					return CheckUpdateResult.InvalidUpdateFile;
				}

				await DownloadUpdateFile(updateInfo, cancellationToken).ConfigureAwait(false);

				await _updateChecker
					.CheckUpdateFile(_updateConfig, updateInfo)
					.ConfigureAwait(false);

				// The info is saved only after CheckUpdateFile passes.
				_updateHistorian.SaveUpdateInfo(updateInfo);
				AddAttempt(updateInfo.Version, UpdateError.None, updateInfo.Uri);
				UpdateFileReady.SafeInvoke(this, EventArgs.Empty);

				return CheckUpdateResult.UpdateFileReady;
			}
			finally
			{
				Interlocked.Decrement(ref _checking);
			}
		}

		private async Task DownloadUpdateFile(UpdateInfo updateInfo, CancellationToken cancellationToken)
		{
			Exception lastException = null;
			// If MaxDownloadUpdateTries is zero or less, the loop never runs and the method
			// returns without downloading or throwing.
			for (var n = 0; n < _updateConfig.MaxDownloadUpdateTries; n++)
			{
				try
				{
					await _updateFileDownloader.Download(updateInfo, cancellationToken);
					Log.Trace("Update file downloaded");
					return;
				}
				catch (OperationCanceledException)
				{
					// Cancellation propagates at once, with no recorded attempt and no further
					// tries.
					throw;
				}
				catch (Exception e)
				{
					lastException = e;
					// Each failed try is recorded separately, so three failed tries add three
					// attempts. The pause below follows the last failure too, before the exception
					// is rethrown.
					AddFailedAttempt(updateInfo.Version, e);
				}

				await Task.Delay(_updateConfig.PauseBetweenTries, cancellationToken);
			}

			if (lastException != null)
			{
				throw lastException;
			}
		}

		private void AddFailedAttempt(Version updateVersion, Exception exception)
		{
			var updateException = exception as UpdateException;
			// Exceptions that are not UpdateException are recorded as Unknown.
			var updateError = updateException?.Error ?? UpdateError.Unknown;
			AddAttempt(updateVersion, updateError, null);
		}

		private void AddAttempt(Version updateVersion, UpdateError updateError, [CanBeNull] Uri updateUrl)
		{
			var lastAttempt = _updateHistorian.GetLastUpdateAttempt();
			// Numbering continues from the last stored attempt: if that was 4, this one is 5, and
			// the first ever is 1.
			var updateAttempt = new UpdateAttempt
			{
				AttemptNo = (lastAttempt?.AttemptNo ?? 0) + 1,
				LastError = updateError,
				UpdateUrl = updateUrl,
				OldVersion = _updateConfig.CurrentVersion,
				UpdateVersion = updateVersion,
				AttemptTime = DateTime.UtcNow
			};

			_updateHistorian.SaveUpdateAttempt(updateAttempt);
		}

		[CanBeNull]
		private UpdateInfo GetLastUpdateInfo()
		{
			var updateInfo = _updateHistorian.GetLastUpdateInfo();
			// Returning null makes RunUpdate fail with NoUpdateInfo. This happens when nothing is
			// stored, the stored info has no version, or its version is not newer than the current
			// one.
			if (updateInfo == null ||
				updateInfo.Version == null ||
				_updateConfig.CurrentVersion >= updateInfo.Version)
			{
				return null;
			}

			return updateInfo;
		}

		[SuppressMessage("ReSharper", "HeapView.ObjectAllocation.Evident")]
		[SuppressMessage("ReSharper", "HeapView.DelegateAllocation")]
		public void Dispose()
		{
			// Cancelling stops the background check loop started by Start.
			_cts?.Cancel();
			_cts?.Dispose();
		}
	}
}
