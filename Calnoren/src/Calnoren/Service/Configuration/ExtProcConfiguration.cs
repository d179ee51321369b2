/*
 * Supplies filesystem locations for the service. Tool directories sit under the entry executable's
 * folder. Per-key storage folders are created under the machine-wide application data folder, in a
 * subfolder named after the product's display name. The static constructor resolves the base paths
 * once. Product must be assigned before storage folders are requested.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

using Foundation.Common;
using Foundation.Vpn.Sdk;
using Foundation.Vpn.Sdk.IoC;

using JetBrains.Annotations;

using NLog;

namespace Calnoren.Service.Configuration
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
    internal sealed class ExtProcConfiguration : IExtProcConfiguration
    {
        [NotNull]
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        [NotNull]
        private static readonly String ApplicationBase;

        [NotNull]
        private static readonly String ToolsBase;

        private IProductInstance _product;
        internal IProductInstance Product
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _product;
            [MethodImpl(MethodImplOptions.NoInlining), Externally]
            set => _product = value;
        }

        [NotNull]
        public String Tools32Directory
            => Path.Combine(ToolsBase, String.Intern(@"Tools32"));

        [NotNull]
        public String Tools64Directory
            => Path.Combine(ToolsBase, String.Intern(@"Tools64"));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public String GetOrCreateIsolatedStorageDirectory(String key)
        {
            Logger.Trace(CultureInfo.InvariantCulture, @"[{0}({1} = '{2}')] {3} = '{4}'", nameof(GetOrCreateIsolatedStorageDirectory), nameof(key), key, nameof(Product.DisplayName), Product.DisplayName);
            // Both Product and key must be non-null, because the display name and key become path
            // segments.
            Guard.NotNull(Product, nameof(Product));
            Guard.NotNull(key, nameof(key));

            var businessRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Logger.Trace("{0} = {1}", nameof(businessRoot), businessRoot);
            // Creates the folder when it is missing. Example: key "Logs" gives
            // <CommonAppData>\<DisplayName>\Logs.
            var pathname = Path.Combine(businessRoot, Product.DisplayName, key);
            // CreateDirectory does nothing when the folder already exists, so repeated calls with
            // the same key return the same path without error.
            Directory.CreateDirectory(pathname);
            return pathname;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExtProcConfiguration()
        {
        }

        static ExtProcConfiguration()
        {
            // ApplicationBase is the folder that holds the entry executable.
            ApplicationBase = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // ToolsBase is the absolute form of that folder. For example, Tools32Directory yields
            // <app folder>\Tools32, and Tools64Directory yields <app folder>\Tools64.
            ToolsBase = Path.GetFullPath(ApplicationBase);
        }
    }
}
