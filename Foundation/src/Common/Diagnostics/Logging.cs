using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using NLog;
using NLog.LayoutRenderers;
using NLog.LayoutRenderers.Wrappers;
using NLog.Layouts;
using NLog.Targets;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// Adjusts the NLog configuration of the process.
    /// </summary>
    public static class Logging
    {
        /// <summary>
        /// Registers the product's NLog extensions and reloads the configuration, which may already
        /// have been read (without them) by a logger created before this call.
        /// </summary>
        public static void RegisterCustomWrappers()
        {
            LogManager.Setup().SetupExtensions(e => e.RegisterLayoutRenderer<EncryptLayoutRendererWrapper>(EncryptLayoutRendererWrapper.Name));
            var config = LogManager.Configuration;
            if (config != null)
            {
                LogManager.Configuration = config.Reload();
            }
        }

        /// <summary>
        /// Sends the framework's System.Net trace sources to NLog; a level, when given, replaces the configured one.
        /// </summary>
        public static void ConfigureNetDiagnosticLogging(SourceLevels? level)
        {
            // System.Net keeps its trace sources in static fields of the internal System.Net.Logging class
            // (none on Mono); its On property creates them from the config file.
            var logging = typeof(System.Net.WebRequest).Assembly.GetType("System.Net.Logging", false);
            if (logging == null)
            {
                return;
            }

            const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            logging.GetProperty("On", flags)?.GetValue(null);
            foreach (var field in logging.GetFields(flags).Where(f => typeof(TraceSource).IsAssignableFrom(f.FieldType)))
            {
                if (!(field.GetValue(null) is TraceSource source))
                {
                    continue;
                }

                if (!source.Listeners.OfType<NLogTraceListener>().Any())
                {
                    source.Listeners.Add(new NLogTraceListener { Name = "nlog" });
                }

                if (level.HasValue)
                {
                    source.Switch.Level = level.Value;
                }
            }
        }

        /// <summary>
        /// Makes every logging rule accept <paramref name="level"/> and all levels above it.
        /// </summary>
        public static void EnableLevelForAllRules(LogLevel level)
        {
            var config = LogManager.Configuration;
            if (config == null)
            {
                return;
            }

            foreach (var rule in config.LoggingRules)
            {
                rule.EnableLoggingForLevels(level, LogLevel.Fatal);
            }

            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Encrypts every line that the configured file targets write.
        /// </summary>
        public static void EnableEncryption()
        {
            var config = LogManager.Configuration;
            if (config == null)
            {
                return;
            }

            foreach (var file in config.AllTargets.OfType<FileTarget>())
            {
                var inner = file.Layout;
                file.Layout = Layout.FromMethod(e => Encrypt(inner.Render(e)));
            }

            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// DPAPI-protects one rendered line for the current account and returns it as Base64.
        /// </summary>
        internal static string Encrypt(string text)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }
    }

    /// <summary>
    /// ${encrypt:inner=...}: writes the inner layout encrypted, one Base64 token per event.
    /// </summary>
    [LayoutRenderer(Name)]
    internal sealed class EncryptLayoutRendererWrapper : WrapperLayoutRendererBase
    {
        public const string Name = "encrypt";

        protected override string Transform(string text) => Logging.Encrypt(text);
    }
}
