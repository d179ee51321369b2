using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Foundation.Vpn.ServiceDiscovery
{
	/// <summary>
	/// One offered update: its version, where the installer is and its size in bytes.
	/// </summary>
	[JsonObject]
	public class UpdateInfo
	{
		[JsonProperty]
		[JsonConverter(typeof(VersionConverter))]
		public Version Version { get; set; }
		[JsonProperty]
		public Uri Uri { get; set; }
		[JsonProperty]
		public int Size { get; set; }
	}
}
