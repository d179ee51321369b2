using System;
using System.Collections.Immutable;
using System.IO;
using Foundation.Common.Data;
using Foundation.Vpn.Sdk;

namespace Calnoren.Service.Application
{
    /// <summary>
    /// The running product's identity; its folders derive from its name.
    /// </summary>
    internal sealed class ProductInstance : IProductInstance, IProductConfig
    {
        public string FullImageName { get; set; }

        /// <summary>
        /// DisplayName also names the folder under CommonApplicationData that TempPath uses, so
        /// changing it moves the temp folder.
        /// </summary>
        public string DisplayName { get; set; }

        public string PrimaryCanonicalName { get; set; }

        public ImmutableArray<string> AlternativeCanonicalNames { get; set; }

        public string Brand { get; set; }

        public IValueProvider<string> DeviceHash { get; set; }

        public string PackageId { get; set; }

        public IValueProvider<string> Tag { get; set; }

        public IValueProvider<string> Channel { get; set; }

        public string Release { get; set; }

        public Version Version { get; set; }

        /// <summary>
        /// This object is its own config, so both views always share one set of values.
        /// </summary>
        public IProductConfig Config => this;

        /// <summary>
        /// CommonApplicationData\DisplayName\Temp, where the installer also leaves its files.
        /// </summary>
        public string TempPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), DisplayName, "Temp");
    }
}
