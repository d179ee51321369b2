using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Foundation.Extensions;
using Newtonsoft.Json;

namespace Foundation.Common.Tracking
{
    /// <summary>
    /// Events kept in a file (one JSON line each) until tracking can send them; every instance shares the one file.
    /// </summary>
    public class TransientStorage : IDisposable
    {
        private static readonly object Sync = new object();
        private static readonly string FilePath = Path.Combine(
            Path.GetTempPath(), typeof(TransientStorage).Assembly.GetProductName(), "pending-events.jsonl");

        /// <summary>
        /// Opens the storage for <see cref="Append"/>.
        /// </summary>
        public TransientStorage()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        }

        /// <summary>
        /// Takes every stored event out of the storage and hands them to <paramref name="drain"/>, which may append again.
        /// </summary>
        public TransientStorage(Action<IEnumerable<TrackMetadata>> drain)
            : this()
        {
            string[] lines;
            lock (Sync)
            {
                lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath) : new string[0];
                File.Delete(FilePath);
            }

            drain(lines.Where(line => line.Length > 0).Select(JsonConvert.DeserializeObject<TrackMetadata>).ToList());
        }

        public void Append(TrackMetadata metadata)
        {
            var line = JsonConvert.SerializeObject(metadata, Formatting.None) + Environment.NewLine;
            lock (Sync)
            {
                File.AppendAllText(FilePath, line);
            }
        }

        /// <summary>
        /// Nothing stays open between calls, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
