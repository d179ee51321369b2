using System;
using System.Linq;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk.IoC;
using NLog;

namespace Foundation.Common.Rpc
{
    /// <summary>
    /// The account's quick-connect locations.
    /// </summary>
    public interface IQuickLocationsHolder
    {
        Task<string[]> GetQuickLocations();

        void RemoveQuickLocation(string location);
    }

    /// <summary>
    /// Asks the premium backend for the quick locations and keeps the last list, which answers while the backend
    /// cannot be reached.
    /// </summary>
    public sealed class QuickLocationsHolder : IQuickLocationsHolder
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Locations are kept as one string joined by this separator, so a location must not
        /// contain ';'.
        /// </summary>
        private const char Separator = ';';

        private readonly object _lock = new object();
        private readonly ConnectionOptions _options;
        private readonly IValuable<string> _kept;

        public QuickLocationsHolder(ConnectionOptions options, [Key("ManagementChannelImpl.QuickLocations")] IValuable<string> kept)
        {
            _options = Check.NotNull(options, nameof(options));
            _kept = Check.NotNull(kept, nameof(kept));
        }

        public async Task<string[]> GetQuickLocations()
        {
            try
            {
                using (var client = new ApiClient<IPremiumApi>(_options))
                {
                    // A null answer becomes an empty list, and that empty list also replaces the
                    // kept one.
                    var locations = await client.InvokeAsync(x => x.GetQuickLocations()).ConfigureAwait(false) ?? new string[0];
                    lock (_lock)
                    {
                        // Serializes with RemoveQuickLocation, so a read-modify-write of the kept
                        // value can't interleave with a refresh.
                        _kept.Value = string.Join(Separator.ToString(), locations);
                    }

                    return locations;
                }
            }
            catch (Exception ex)
            {
                // Any failure answers with the kept list, which is empty when nothing was kept
                // yet.
                Log.Warn(ex, "The quick locations could not be queried; the kept ones answer.");
                return Kept();
            }
        }

        public void RemoveQuickLocation(string location)
        {
            lock (_lock)
            {
                // Case-insensitive, removes every match, and changes only the kept list; the next
                // successful query overwrites it.
                _kept.Value = string.Join(Separator.ToString(), Kept().Where(l => !string.Equals(l, location, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Empty entries are dropped: "a;;b" gives ["a", "b"], and null gives an empty array.
        /// </summary>
        private string[] Kept() => (_kept.Value ?? string.Empty).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
    }
}
