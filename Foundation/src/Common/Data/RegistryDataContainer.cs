using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using Foundation.Annotations;
using Foundation.Common.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace Foundation.Common.Data
{
    /// <summary>
    /// A data container kept in the registry under HKEY_CURRENT_USER\Software\&lt;path&gt;.
    /// </summary>
    /// <remarks>
    /// Strings are stored as REG_SZ, bool/Bool/int as REG_DWORD, long as REG_QWORD, types with a
    /// <see cref="BitCodec"/> codec as REG_BINARY, anything else as JSON in REG_SZ. Secure
    /// values are REG_BINARY protected with DPAPI for the current user.
    /// </remarks>
    public class RegistryDataContainer : IDataContainer
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly string _path;
        private readonly string _keyPath;
        /// <summary>
        /// Values from AddData live only in memory, are never written, and are answered only by
        /// TryRead.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _data = new ConcurrentDictionary<string, object>();

        public RegistryDataContainer(string path)
        {
            _path = Check.NotEmpty(path, nameof(path));
            // For example, path "App\\Settings" gives HKCU\\Software\\App\\Settings; Open appends
            // "\\name" to _path.
            _keyPath = @"Software\" + path;
        }

        public bool TryRead<T>(string key, out T value)
        {
            // A cached value of another type doesn't count, and the registry is asked instead.
            if (_data.TryGetValue(key, out var data) && data is T item)
            {
                value = item;
                return true;
            }

            return TryGet(key, FromRegistry<T>, out value);
        }

        /// <summary>
        /// A null value deletes the registry value instead of storing one.
        /// </summary>
        public bool TryWrite<T>(string key, T value) => TrySet(key, () => ToRegistry(value));

        public bool TryReadSecure(string key, out string value) => TryGet(key, Unprotect<string>, out value);

        public bool TryWriteSecure(string key, string value) => TrySet(key, () => (Protect(value), RegistryValueKind.Binary));

        public Valuable<T> CreateValuable<T>(string key, T defaultValue) => CreateValuable(key, defaultValue, null);

        public Valuable<T> CreateValuable<T>(string key, T defaultValue, IEqualityComparer<T> comparer)
        {
            // The stored value is read once, here; each later set is written through TryWrite.
            return new Valuable<T>(TryRead(key, out T value) ? value : defaultValue, comparer, v => TryWrite(key, v));
        }

        public Valuable<T> CreateSecureValuable<T>(string key, T defaultValue)
        {
            // Stored as DPAPI-protected BitCodec bytes; null deletes the value.
            return new Valuable<T>(
                TryGet(key, Unprotect<T>, out T value) ? value : defaultValue,
                null,
                v => TrySet(key, () => (Protect(v), RegistryValueKind.Binary)));
        }

        public void AddData(string key, object value) => _data[key] = value;

        public IDataContainer Open(string name) => new RegistryDataContainer(_path + @"\" + Check.NotEmpty(name, nameof(name)));

        private bool TryGet<T>(string key, Func<object, T> convert, out T value)
        {
            try
            {
                // Read-only open; a missing key gives null, and that reads as "no value".
                using (var registryKey = Registry.CurrentUser.OpenSubKey(_keyPath))
                {
                    var raw = registryKey?.GetValue(key);
                    if (raw != null)
                    {
                        // A failed conversion (bad JSON, wrong kind, data protected for another
                        // user) is logged and reported as false.
                        value = convert(raw);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, CultureInfo.InvariantCulture, "Can't read {0}\\{1}", _keyPath, key);
            }

            value = default;
            return false;
        }

        private bool TrySet(string key, Func<(object Raw, RegistryValueKind Kind)> convert)
        {
            try
            {
                // Conversion runs inside the try, so encoding or protection errors also come back
                // as false.
                var (raw, kind) = convert();
                // Creates the key if missing and opens it writable.
                using (var registryKey = Registry.CurrentUser.CreateSubKey(_keyPath))
                {
                    if (raw == null)
                    {
                        // false: a value that is already absent is not an error.
                        registryKey.DeleteValue(key, false);
                    }
                    else
                    {
                        registryKey.SetValue(key, raw, kind);
                    }

                    // Writes the key out to disk before reporting success.
                    registryKey.Flush();
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Warn(ex, CultureInfo.InvariantCulture, "Can't write {0}\\{1}", _keyPath, key);
                return false;
            }
        }

        private static (object, RegistryValueKind) ToRegistry<T>(T value)
        {
            switch (value)
            {
                case null:
                    return (null, RegistryValueKind.Unknown);
                case string text:
                    return (text, RegistryValueKind.String);
                // Stored as a 1/0 DWORD; reading it back goes through JValue, so 1 becomes true.
                case bool flag:
                    return (flag ? 1 : 0, RegistryValueKind.DWord);
                case Bool flag:
                    return (flag ? 1 : 0, RegistryValueKind.DWord);
                case int number:
                    return (number, RegistryValueKind.DWord);
                case long number:
                    return (number, RegistryValueKind.QWord);
            }

            // Codec types go before the JSON fallback, so they are stored as bytes, not text.
            if (BitCodec.HasCodec<T>())
            {
                return (BitCodec.Encode(value), RegistryValueKind.Binary);
            }

            return (JsonConvert.SerializeObject(value), RegistryValueKind.String);
        }

        private static T FromRegistry<T>(object raw)
        {
            switch (raw)
            {
                // Every REG_BINARY value is taken to be BitCodec output.
                case byte[] bytes:
                    return BitCodec.Decode<T>(bytes);
                // A string read as string is returned as-is, not parsed as JSON.
                case string text when typeof(T) == typeof(string):
                    return (T)(object)text;
                case string text:
                    return JsonConvert.DeserializeObject<T>(text);
                default:
                    // A DWORD or QWORD.
                    return new JValue(raw).ToObject<T>();
            }
        }

        private static byte[] Protect<T>(T value)
        {
            // Null yields null bytes, which TrySet turns into a delete. CurrentUser scope lets
            // only the same Windows user decrypt.
            return value == null ? null : ProtectedData.Protect(BitCodec.Encode(value), null, DataProtectionScope.CurrentUser);
        }

        private static T Unprotect<T>(object raw)
        {
            // A value that is not REG_BINARY fails the cast, and TryGet catches it.
            return BitCodec.Decode<T>(ProtectedData.Unprotect((byte[])raw, null, DataProtectionScope.CurrentUser));
        }
    }
}
