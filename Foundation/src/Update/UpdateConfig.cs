using System;

namespace Foundation.Update
{
	/// <summary>
	/// Settings of one updater: the running version, where the installer goes and how downloads are retried.
	/// </summary>
	internal sealed class UpdateConfig
	{
		public Version CurrentVersion { get; set; }
		public string UpdateFilePath { get; set; }
		public bool RunElevated { get; set; }
		public int MaxDownloadUpdateTries { get; set; }
		public TimeSpan PauseBetweenTries { get; set; }
	}
}
