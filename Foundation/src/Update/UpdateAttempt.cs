/*
 * JSON-serializable record of one update attempt: its time, attempt number, last error, update
 * URL, and the old and target versions.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Foundation.Update
{
	[JsonObject]
	public class UpdateAttempt
	{
		[JsonProperty]
		public DateTime AttemptTime { get; set; }
		[JsonProperty]
		public int AttemptNo { get; set; }
		[JsonProperty]
		public UpdateError LastError { get; set; }
		[JsonProperty]
		public Uri UpdateUrl { get; set; }
		/// <summary>
		/// VersionConverter writes each Version as a string such as "1.2.3" rather than as a JSON
		/// object.
		/// </summary>
		[JsonProperty]
		[JsonConverter(typeof(VersionConverter))]
		public Version OldVersion { get; set; }
		[JsonProperty]
		[JsonConverter(typeof(VersionConverter))]
		public Version UpdateVersion { get; set; }
	}
}
