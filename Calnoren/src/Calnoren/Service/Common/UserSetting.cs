using System;

namespace Calnoren.Service.Common
{
    /// <summary>
    /// A user setting: its safe (default) value and the values stored for it.
    /// </summary>
    public sealed class UserSetting
    {
        public UserSetting(Guid key, object safeValue)
        {
            Key = key;
            SafeValue = safeValue;
        }

        public Guid Key { get; }

        /// <summary>
        /// The value that holds while nothing else is stored.
        /// </summary>
        public object SafeValue { get; }

        /// <summary>
        /// The stored values; null while none is stored.
        /// </summary>
        public UserSettingValue Value { get; internal set; }

        /// <summary>
        /// The value the setting takes from its stored values, or its safe value.
        /// </summary>
        public object RebuildValue => Value?.Value ?? SafeValue;

        /// <summary>
        /// Whether this device stores a value other than the safe one.
        /// </summary>
        public bool Taint => Value?.DeviceValue != null && !Equals(Value.DeviceValue, SafeValue);
    }

    /// <summary>
    /// The values stored for a user setting, by where they come from.
    /// </summary>
    public sealed class UserSettingValue
    {
        private readonly Action<object> _store;

        internal UserSettingValue(object deviceValue, Action<object> store)
        {
            DeviceValue = deviceValue;
            _store = store;
        }

        /// <summary>
        /// The value of the account's profile; this service has no profile source, so it stays null.
        /// </summary>
        public object ProfileValue => null;

        /// <summary>
        /// The value set on this device.
        /// </summary>
        public object DeviceValue { get; private set; }

        /// <summary>
        /// The value of the remote configuration; this service has no such source, so it stays null.
        /// </summary>
        public object FirestoreValue => null;

        /// <summary>
        /// The value that holds: the device's, else the profile's, else the remote one. Setting it
        /// stores it as the device's value.
        /// </summary>
        public object Value
        {
            get => DeviceValue ?? ProfileValue ?? FirestoreValue;
            set
            {
                DeviceValue = value;
                _store(value);
            }
        }

        /// <summary>
        /// The remote configuration's variant; null without a remote value.
        /// </summary>
        public string FirestoreVariantId() => null;
    }
}
