using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Foundation.Common;
using NLog;

namespace Calnoren.Service.Configuration
{
    /// <summary>
    /// The configurable properties of the service and their values.
    /// </summary>
    public interface IConfigurationManager
    {
        /// <param name="includeAll">Whether the read-only (application-scoped) properties are included.</param>
        IEnumerable<ConfigurableProperty> GetAllProperties(bool includeAll);

        /// <summary>
        /// With a null <paramref name="scope"/> the property is looked up by name in every scope.
        /// </summary>
        void SetPropertyValue(Type scope, string name, object value);
    }

    /// <summary>
    /// A configurable property: the settings class it belongs to, its name and default value.
    /// </summary>
    public sealed class ConfigurableProperty
    {
        public ConfigurableProperty(Type scope, string name, object defaultValue)
        {
            Scope = scope;
            Name = name;
            DefaultValue = defaultValue;
        }

        public Type Scope { get; }

        public string Name { get; }

        public object DefaultValue { get; }
    }

    /// <summary>
    /// The configurable properties are those of the service's application-settings classes (each
    /// with a static Default instance); a value set is saved with its settings.
    /// </summary>
    internal sealed class ConfigurablePropertiesManager : IConfigurationManager
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly Lazy<IReadOnlyList<ApplicationSettingsBase>> _settings = new Lazy<IReadOnlyList<ApplicationSettingsBase>>(FindSettings);

        public IEnumerable<ConfigurableProperty> GetAllProperties(bool includeAll)
        {
            return from settings in _settings.Value
                   from property in settings.Properties.Cast<SettingsProperty>()
                   where includeAll || !IsApplicationScoped(property)
                   select new ConfigurableProperty(settings.GetType(), property.Name, new SettingsPropertyValue(property).PropertyValue);
        }

        public void SetPropertyValue(Type scope, string name, object value)
        {
            Guard.NotNull(name, nameof(name));
            var settings = _settings.Value.FirstOrDefault(s => (scope == null || s.GetType() == scope) && s.Properties[name] != null)
                ?? throw new ArgumentException("Unknown configurable property " + scope + "." + name + ".", nameof(name));
            var propertyType = settings.Properties[name].PropertyType;
            settings[name] = value == null || propertyType.IsInstanceOfType(value)
                ? value
                : TypeDescriptor.GetConverter(propertyType).ConvertFrom(null, CultureInfo.InvariantCulture, value);
            settings.Save();
            Log.Info("Configurable property {0}.{1} set.", settings.GetType().Name, name);
        }

        private static bool IsApplicationScoped(SettingsProperty property) => property.Attributes[typeof(ApplicationScopedSettingAttribute)] != null;

        private static IReadOnlyList<ApplicationSettingsBase> FindSettings()
        {
            return typeof(ConfigurablePropertiesManager).Assembly.GetTypes()
                .Where(t => typeof(ApplicationSettingsBase).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => t.GetProperty("Default", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null))
                .OfType<ApplicationSettingsBase>()
                .ToList();
        }
    }
}
