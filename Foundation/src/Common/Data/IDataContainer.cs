using System.Collections.Generic;

namespace Foundation.Common.Data
{
    /// <summary>
    /// A persistent key/value store; "secure" values are encrypted at rest.
    /// </summary>
    public interface IDataContainer
    {
        /// <summary>
        /// False when the key is missing or its value cannot be read as <typeparamref name="T"/>.
        /// </summary>
        bool TryRead<T>(string key, out T value);

        /// <summary>
        /// False when the value could not be written; a null value removes the key.
        /// </summary>
        bool TryWrite<T>(string key, T value);

        bool TryReadSecure(string key, out string value);

        bool TryWriteSecure(string key, string value);

        /// <summary>
        /// A cell holding the stored value (or <paramref name="defaultValue"/> when there is
        /// none) that stores every change.
        /// </summary>
        Valuable<T> CreateValuable<T>(string key, T defaultValue);

        /// <summary>
        /// As <see cref="CreateValuable{T}(string,T)"/>; <paramref name="comparer"/> decides
        /// what counts as a change.
        /// </summary>
        Valuable<T> CreateValuable<T>(string key, T defaultValue, IEqualityComparer<T> comparer);

        /// <summary>
        /// As <see cref="CreateValuable{T}(string,T)"/>, with the value encrypted at rest.
        /// </summary>
        Valuable<T> CreateSecureValuable<T>(string key, T defaultValue);

        /// <summary>
        /// Keeps an object in memory under the key; <see cref="TryRead{T}"/> finds it first.
        /// </summary>
        void AddData(string key, object value);

        /// <summary>
        /// The sub-container with the given name.
        /// </summary>
        IDataContainer Open(string name);
    }
}
