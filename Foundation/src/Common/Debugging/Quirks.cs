using System;
using System.Globalization;
using Foundation.Common.Data;
using Microsoft.Win32;

namespace Foundation.Common.Debugging
{
    /// <summary>
    /// Developer and QA overrides ("quirks"), read fresh from the store on every access.
    /// </summary>
    public static class Quirks
    {
        public static IQuirks Instance { get; } = new QuirkContainer(@"SOFTWARE\Calnoren\Quirks");
    }

    /// <summary>
    /// Gives access to quirk values by key.
    /// </summary>
    public interface IQuirks
    {
        IValueProvider<T> Get<T>(string key);
    }

    /// <summary>
    /// Quirks kept as values of one key under HKEY_LOCAL_MACHINE.
    /// </summary>
    public sealed class QuirkContainer : IQuirks
    {
        private readonly string _subKey;

        public QuirkContainer(string subKey)
        {
            _subKey = subKey;
        }

        /// <summary>
        /// A provider whose every read looks the quirk up again; an absent quirk reads as the default of <typeparamref name="T"/>.
        /// </summary>
        public IValueProvider<T> Get<T>(string key)
        {
            return ValueProvider.Create<T>(() => Read<T>(key));
        }

        private T Read<T>(string key)
        {
            using (var quirks = Registry.LocalMachine.OpenSubKey(_subKey))
            {
                var value = quirks?.GetValue(key);
                return value == null ? default : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
        }
    }
}
