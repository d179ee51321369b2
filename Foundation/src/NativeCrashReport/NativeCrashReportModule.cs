using System;
using System.Collections.Generic;
using System.IO;
using Foundation.Annotations;
using Foundation.Common.Tracking;
using Foundation.Vpn.Sdk;
using NLog;

namespace Foundation.NativeCrashReport
{
    /// <summary>
    /// Registers the native crash monitor.
    /// </summary>
    public sealed class NativeCrashReportModule : IServiceModule
    {
        public void Register(IServiceRegistrar registrar)
        {
            Check.NotNull(registrar, nameof(registrar)).RegisterSingleton<INativeCrashMonitor, NativeCrashMonitor>();
        }
    }

    /// <summary>
    /// Watches for the crash dumps of the native engine and reports them.
    /// </summary>
    public interface INativeCrashMonitor
    {
        /// <summary>
        /// Reports the dumps already there, then each new one.
        /// </summary>
        void Start();

        /// <summary>
        /// The dumps found so far, reported or not.
        /// </summary>
        IReadOnlyList<string> CrashDumps { get; }
    }

    /// <summary>
    /// Reports each "*.dmp" file in the product's CrashDumps folder as a "native_crash" event,
    /// then marks it reported by renaming it to "*.dmp.reported".
    /// </summary>
    internal sealed class NativeCrashMonitor : INativeCrashMonitor, IDisposable
    {
        private const string DumpPattern = "*.dmp";
        private const string ReportedExtension = ".reported";
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IEventTracker _tracker;
        private readonly string _directory;
        private FileSystemWatcher _watcher;

        public NativeCrashMonitor(IProductInstance product, IEventTracker tracker)
        {
            _tracker = Check.NotNull(tracker, nameof(tracker));
            _directory = Path.Combine(Check.NotNull(product, nameof(product)).Config.TempPath, "CrashDumps");
        }

        public IReadOnlyList<string> CrashDumps =>
            Directory.Exists(_directory) ? Directory.GetFiles(_directory, DumpPattern + "*") : new string[0];

        public void Start()
        {
            try
            {
                Directory.CreateDirectory(_directory);
                _watcher = new FileSystemWatcher(_directory, DumpPattern);
                _watcher.Created += (sender, e) => Report(e.FullPath);
                _watcher.EnableRaisingEvents = true;
                foreach (var dump in Directory.GetFiles(_directory, DumpPattern))
                {
                    Report(dump);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
            {
                Log.Warn(ex, "Native crash dumps in {0} cannot be watched.", _directory);
            }
        }

        public void Dispose() => _watcher?.Dispose();

        private void Report(string path)
        {
            try
            {
                var file = new FileInfo(path);
                _tracker.Track("native_crash", new Dictionary<string, object>
                {
                    ["file"] = file.Name,
                    ["size"] = file.Length,
                    ["time"] = file.CreationTimeUtc,
                });
                file.MoveTo(path + ReportedExtension);
                Log.Info("Native crash dump {0} reported.", file.Name);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Warn(ex, "Native crash dump {0} could not be reported.", path);
            }
        }
    }
}
