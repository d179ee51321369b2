using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Foundation.Annotations;
using Foundation.Common.Data;

namespace Foundation.Analytics.Identification
{
    /// <summary>
    /// The identity analytics reports the device under.
    /// </summary>
    public interface IAnalyticsIdentification
    {
        string Value { get; }
    }

    /// <summary>
    /// Makes analytics identities.
    /// </summary>
    public interface IAnalyticsIdentificationFactory
    {
        /// <summary>
        /// An identity derived from both values, following their changes.
        /// </summary>
        IAnalyticsIdentification Mixed(IValueProvider<Guid> machineId, IValueProvider<string> deviceHash);
    }

    /// <summary>
    /// Mixes the values by SHA-256.
    /// </summary>
    public sealed class AnalyticsIdentificationFactory : IAnalyticsIdentificationFactory
    {
        public IAnalyticsIdentification Mixed(IValueProvider<Guid> machineId, IValueProvider<string> deviceHash)
        {
            Check.NotNull(machineId, nameof(machineId));
            Check.NotNull(deviceHash, nameof(deviceHash));
            // The string is built at each read, so a later change to either value changes the
            // identity; the Guid uses its default hyphenated format.
            return new Identification(() => machineId.Value + ":" + deviceHash.Value);
        }

        private sealed class Identification : IAnalyticsIdentification
        {
            private readonly Func<string> _source;

            public Identification(Func<string> source)
            {
                _source = source;
            }

            public string Value
            {
                get
                {
                    // A new SHA256 instance per read, so no instance is shared between threads.
                    using (var sha = SHA256.Create())
                    {
                        // The 32-byte hash becomes 64 lowercase hex characters.
                        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(_source())).Select(b => b.ToString("x2")));
                    }
                }
            }
        }
    }
}
