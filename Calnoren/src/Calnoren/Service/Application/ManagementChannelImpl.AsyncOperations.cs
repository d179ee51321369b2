/*
 * Runs management channel requests: preloading caches, applying configurable properties, reading
 * and writing user settings, and forwarding help-center calls. The generic wrappers run a
 * delegate, log any exception under the calling member's name and rethrow it as a fault carrying
 * the innermost exception's message. The settings and property loops log a failing entry and go
 * on, so one bad item does not stop the rest. Help calls go through SafeInvokeAsync instead.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;
using Foundation.Common;
using Foundation.Common.Rpc;
using Foundation.Extensions;
using Foundation.Vpn;
using Calnoren.Common;
using Calnoren.Common.Rpc;
using Calnoren.Common.Support;
using Calnoren.Common.Support.Zendesk;
using Calnoren.Common.Wcf;
using Calnoren.Service.Common;
using BandwidthLimit=Foundation.Vpn.BandwidthLimit;

namespace Calnoren.Service.Application
{
	public partial class ManagementChannelImpl : IManagementChannel, IAsyncDisposable
	{
		/// <summary>
		/// Awaits the action with both arguments; the caller parameter is filled by
		/// CallerMemberName with the invoking member's name and is used for both the log entry and
		/// the fault.
		/// </summary>
		private async Task ManagementChannelOperationAsync<TArg1, TArg2>(Func<TArg1, TArg2, Task> action, TArg1 arg1, TArg2 arg2, [CallerMemberName] string caller = "")
		{
			try
			{
				await action(arg1, arg2);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error in management channel operation '{0}'", caller);

				// GetBaseException takes the innermost exception, so an aggregate wrapping an I/O
				// error reports the I/O error's message, not the wrapper's.
				var uiMessage = ex.GetBaseException().Message;
				throw CreateFaultException(caller, uiMessage);
			}
		}

		/// <summary>
		/// Three-argument form with the same log-then-fault handling.
		/// </summary>
		private async Task ManagementChannelOperationAsync<TArg1, TArg2, TArg3>(Func<TArg1, TArg2, TArg3, Task> action, TArg1 arg1, TArg2 arg2, TArg3 arg3, [CallerMemberName] string caller = "")
		{
			try
			{
				await action(arg1, arg2, arg3);
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Error in management channel operation '{0}'", caller);

				var uiMessage = ex.GetBaseException().Message;
				throw CreateFaultException(caller, uiMessage);
			}
		}

		public Task PreloadCache()
		{
			return ManagementChannelOperationAsync(() =>
			{
				_userSettingsManager.PreloadCache();
				// Cached settings are initialized under the administrators account scope, after
				// the user settings cache has been preloaded.
				using (new AccountScope(Globals.AdministratorsAccountId))
					InitializeCachedSettings();
			});
		}

		public Task SetConfigurableProperties(ConfigurablePropertyMetadata[] configurableProperties)
		{
			return ManagementChannelOperationAsync(() =>
			{
				configurableProperties.EnsureNotNull(nameof(configurableProperties));

				foreach (var configurableProperty in configurableProperties)
				{
					try
					{
						// A null scope, or a scope missing from the type cache, leaves type null
						// when the value is set.
						Type type = null;
						if (configurableProperty.Scope != null)
							_typeCache.TryGetValue(configurableProperty.Scope, out type);
						_configurationManager.SetPropertyValue(type, configurableProperty.Name, configurableProperty.Value);
					}
					catch (Exception ex)
					{
						// A failing property is logged and the loop moves on to the next one.
						Logger.Error(ex, "Error setting server configurable property '{0}'", configurableProperty.Name);
					}
				}
			});
		}

		public Task<KeyedValueMetadata[]> GetUserSettings(Guid[] keys)
		{
			return ManagementChannelOperationAsync(() =>
			{
				keys.EnsureNotNull(nameof(keys));

				// When a setting's Value is null, the profile, device, Firestore and variant
				// fields come out null, while key, safe value, rebuild value and taint are still
				// copied.
				return _userSettingsManager.QuerySettings(keys)
					.Select(s => new KeyedValueMetadata
					{
						Key = s.Key,
						SafeValue = s.SafeValue,
						ProfileValue = s.Value?.ProfileValue,
						DeviceValue = s.Value?.DeviceValue,
						FirestoreValue = s.Value?.FirestoreValue,
						FirestoreVariantId = s.Value?.FirestoreVariantId(),
						RebuildValue = s.RebuildValue,
						Taint = s.Taint
					})
					.ToArray();
			});
		}

		public Task SetUserSettings(KeyedValueMetadata[] entries)
		{
			return ManagementChannelOperationAsync(() =>
			{
				entries.EnsureNotNull(nameof(entries));

				foreach (var entry in entries)
				{
					try
					{
						// Each entry is assigned on its own; a failure is logged with its key and
						// the remaining entries are still applied.
						_userSettingsManager.QuerySetting(entry.Key).Value = entry.Value;
					}
					catch (Exception ex)
					{
						Logger.Error(ex, CultureInfo.InvariantCulture, "Failed to set user setting {key}", entry.Key);
					}
				}
			});
		}

		public async Task<Section[]> GetHelpSections(string locale)
		{
			return await SafeInvokeAsync(async() => (await _helpService.GetSections(locale)).ToArray());
		}

		public async Task<Vote> SetArticleVote(Vote vote)
		{
			return await SafeInvokeAsync(async() =>
			{
				return await _helpService.ArticleVote(vote);
			});
		}
	}
}
