/*
 * Persists a list of T as one JSON string under a single key in an IDataContainer, using the
 * container's secure read and write calls. Load returns a new empty list when the read fails. Save
 * turns null input into an empty list. A failed write is only logged as a warning, so callers are
 * not told about it.
 */
using System.Collections.Generic;
using System.Linq;
using Foundation.Annotations;
using Foundation.Common.Data;
using Newtonsoft.Json;
using NLog;
using System.Globalization;

namespace Foundation.Update
{
	[KeepNamespaceImport(typeof(Newtonsoft.Json.Converters.VersionConverter))]
	public class JsonEnumerableStorage<T> : IEnumerableStorage<T> where T : new()
	{
		private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

		private readonly IDataContainer _dataStorage;
		private readonly string _key;

		public JsonEnumerableStorage(IDataContainer dataStorage, string key)
		{
			_dataStorage = Check.NotNull(dataStorage, nameof(_dataStorage));
			_key = Check.NotEmpty(key, nameof(_key));
		}

		public IEnumerable<T> Load()
		{
			var data = new List<T>();

			if (_dataStorage.TryReadSecure(_key, out string updatesData))
			{
				data = JsonConvert.DeserializeObject<List<T>>(updatesData);
			}

			return data;
		}

		public void Save(IEnumerable<T> items)
		{
			// With items == null, the stored text is "[]".
			var data = items?.ToList() ?? new List<T>();

			var updatesData = JsonConvert.SerializeObject(data);
			if (!_dataStorage.TryWriteSecure(_key, updatesData))
			{
				Log.Warn(CultureInfo.InvariantCulture, "Can't write secure to Update data[{0}]", _key);
			}
		}
	}
}
