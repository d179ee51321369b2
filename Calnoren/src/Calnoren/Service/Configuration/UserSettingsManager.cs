using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Calnoren.Service.Common;
using Foundation.Common;
using Foundation.Common.Data;
using Foundation.Extensions;
using Newtonsoft.Json;
using NLog;

namespace Calnoren.Service.Configuration
{
    /// <summary>
    /// The user settings known to the service and the values this device stores for them, shared
    /// by every manager in the process and kept in the registry.
    /// </summary>
    public sealed class UserSettingsManager
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        private static readonly ConcurrentDictionary<Guid, UserSetting> Settings = new ConcurrentDictionary<Guid, UserSetting>();
        private static readonly Lazy<IDataContainer> Store = new Lazy<IDataContainer>(
            () => new RegistryDataContainer(typeof(UserSettingsManager).Assembly.GetProductName() + @"\UserSettings"));

        /// <summary>
        /// The credentials the current account signs in with.
        /// </summary>
        public UserCredentials Current { get; } = new UserCredentials(Store);

        /// <summary>
        /// A setting registered again keeps the first registration.
        /// </summary>
        public void RegisterSetting(UserSetting setting)
        {
            Guard.NotNull(setting, nameof(setting));
            if (Settings.TryAdd(setting.Key, setting))
            {
                Load(setting);
            }
        }

        /// <summary>
        /// Reads the stored values of every registered setting again.
        /// </summary>
        public void PreloadCache()
        {
            foreach (var setting in Settings.Values)
            {
                Load(setting);
            }
            Log.Debug("Preloaded {0} user settings.", Settings.Count);
        }

        /// <summary>
        /// The registered settings among <paramref name="keys"/>, in their order; unknown keys are skipped.
        /// </summary>
        public IEnumerable<UserSetting> QuerySettings(Guid[] keys)
        {
            Guard.NotNull(keys, nameof(keys));
            return keys.Select(k => Settings.TryGetValue(k, out var s) ? s : null).Where(s => s != null);
        }

        /// <summary>
        /// The stored values of a registered setting; throws <see cref="KeyNotFoundException"/> for an unknown key.
        /// </summary>
        public UserSettingValue QuerySetting(Guid key)
        {
            if (!Settings.TryGetValue(key, out var setting))
            {
                throw new KeyNotFoundException("Unknown user setting " + key + ".");
            }
            lock (setting)
            {
                return setting.Value ?? (setting.Value = CreateValue(key, null));
            }
        }

        private static void Load(UserSetting setting)
        {
            var key = setting.Key.ToString("D");
            var value = Store.Value.TryRead(key, out string json) ? JsonConvert.DeserializeObject(json) : null;
            lock (setting)
            {
                setting.Value = value == null ? null : CreateValue(setting.Key, value);
            }
        }

        private static UserSettingValue CreateValue(Guid key, object deviceValue)
        {
            return new UserSettingValue(deviceValue, v => Store.Value.TryWrite(key.ToString("D"), v == null ? null : JsonConvert.SerializeObject(v)));
        }
    }

    /// <summary>
    /// Sign-in credentials kept in the registry, the password encrypted.
    /// </summary>
    public sealed class UserCredentials
    {
        private readonly Lazy<IDataContainer> _store;

        internal UserCredentials(Lazy<IDataContainer> store)
        {
            _store = store;
        }

        public string Login
        {
            get => _store.Value.TryRead(nameof(Login), out string login) ? login : null;
            set => _store.Value.TryWrite(nameof(Login), value);
        }

        public string Password
        {
            get => _store.Value.TryReadSecure(nameof(Password), out var password) ? password : null;
            set => _store.Value.TryWriteSecure(nameof(Password), value);
        }
    }
}
