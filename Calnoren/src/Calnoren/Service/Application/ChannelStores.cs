using System;
using System.Collections.Generic;
using System.Linq;
using Calnoren.Common.Rpc;
using Calnoren.Service.Configuration;
using Foundation.Common;
using Foundation.Vpn.Sdk;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// Writes configurable properties through the configuration manager, which saves each with its settings.
    /// </summary>
    internal static class ConfigurableProperties
    {
        public static void SetBackingProperties(SettingsStore settings, IEnumerable<ConfigurableProperty> properties)
        {
            Guard.NotNull(settings, nameof(settings));
            var manager = ServiceRegistry.Instance.GetInstance<IConfigurationManager>();
            foreach (var property in properties)
            {
                manager.SetPropertyValue(property.Scope, property.Name, property.DefaultValue);
            }
        }
    }

    /// <summary>
    /// The user settings by key, as the user settings manager keeps them.
    /// </summary>
    internal static class UserSettings
    {
        private static readonly UserSettingsManager Settings = new UserSettingsManager();

        /// <summary>
        /// The value that holds for each known key; unknown keys are skipped.
        /// </summary>
        public static IEnumerable<KeyedValue> GetAll(Guid[] keys)
            => Settings.QuerySettings(keys).Select(s => new KeyedValue { Key = s.Key, Value = s.RebuildValue });

        /// <summary>
        /// Stores each value as this device's; an unknown key throws.
        /// </summary>
        public static void SetAll(IEnumerable<KeyedValue> values)
        {
            foreach (var value in values)
            {
                Settings.QuerySetting(value.Key).Value = value.Value;
            }
        }
    }

    /// <summary>
    /// A user setting's key and value.
    /// </summary>
    internal sealed class KeyedValue
    {
        public Guid Key { get; set; }

        public object Value { get; set; }
    }
}
