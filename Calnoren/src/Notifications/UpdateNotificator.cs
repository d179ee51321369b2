/*
 * Shows and closes an update notification by starting a helper executable from the install
 * directory. When running interactively it starts the helper directly; otherwise it starts the
 * helper in the current user's session. ShowNotification rebuilds a per-product folder under
 * common application data, copies one file into it, has the helper act on that copy, waits sixty
 * seconds and runs Cleanup. CloseNotification calls the helper with a different pair of arguments,
 * waits five seconds and runs Cleanup. Cleanup kills processes with two fixed names and deletes
 * the per-product folder, which is named after the injected product instance's display name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Calnoren;
using Foundation.Common;
using Foundation.Common.Process;
using Foundation.Common.Threading;
using Foundation.Update;
using Foundation.Vpn.Sdk;
using NLog;

namespace Notifications
{
    internal sealed class UpdateNotificator : IUpdateNotificator
    {
        /// <summary>
        /// Set only by the static constructor, after RuntimeHelper.Initialize has run.
        /// </summary>
        private static readonly ILogger Logger;

        static UpdateNotificator()
        {
            RuntimeHelper.Initialize();
            Logger = LogManager.GetCurrentClassLogger();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UpdateNotificator(
            IProductInstance productInstance
        )
        {
            RuntimeHelper.Initialize();
            // The product instance is kept only for its display name, which picks the notifier
            // folder.
            _productInstance = Guard.NotNull(productInstance, ProtectedStrings.Get(0x2AA));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void KillNotifierProcesses()
        {
            // The first name is also the file ShowNotification copies, so a running copy is killed
            // before its folder is deleted.
            foreach (string name in new[]
            {
                ProtectedStrings.Get(0x16F8),
                ProtectedStrings.Get(0x171A)
            })
            {
                // GetProcessesByName matches bare process names, so any extension on the stored
                // names is stripped. Every process on the machine with that name is a target.
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(name)))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        // A failure on one process is logged and the loop moves on; the finally
                        // block releases each Process handle either way.
                        Logger.Error(ex, ProtectedStrings.Get(0x1734));
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// ShowNotification and Cleanup build the same path, so the folder that receives the copy
        /// is the one that gets deleted.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetNotifierDirectory(
            string productName
        )
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                productName,
                ProtectedStrings.Get(0x176E)
            );

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GetInstallDirectory()
            => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartHelper(
            params string[] args
        )
        {
            string installDirectory = GetInstallDirectory();
            if (installDirectory == null)
            {
                throw new InvalidOperationException(ProtectedStrings.Get(0x1780));
            }
            string fileName = Path.Combine(
                installDirectory,
                ProtectedStrings.Get(0x17CE)
            );
            // Each arg is wrapped in the same string that precedes the path.
            string helperArguments = string.Join(
                    ProtectedStrings.Get(0x17F2),
                    args.Select(
                        arg => ProtectedStrings.Get(0x17E4)
                            + arg
                            + ProtectedStrings.Get(0x17E4)
                    )
                );
            // A start in the user's session takes a whole command line: the helper's own path
            // comes first, then the joined args.
            string arguments = ProtectedStrings.Get(0x17E4)
                + fileName
                + ProtectedStrings.Get(0x17EA)
                + helperArguments;
            Logger.Debug(
                ProtectedStrings.Get(0x17F8),
                fileName,
                arguments
            );
            try
            {
                // The interactive branch passes only the joined args, because ProcessStartInfo
                // takes the executable path separately.
                if (Environment.UserInteractive)
                {
                    Process.Start(
                        new ProcessStartInfo(fileName, helperArguments)
                        {
                            UseShellExecute = false
                        }
                    )?.Dispose();
                }
                else
                {
                    ProcessExtensions.StartProcessAsCurrentUser(fileName, arguments);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(
                    ex,
                    ProtectedStrings.Get(0x186C),
                    fileName
                );
                // The error is logged and then rethrown; both public callers catch it and log it
                // again at Debug level.
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DeleteDirectory(
            string path
        )
        {
            try
            {
                if (Directory.Exists(path))
                {
                    // The delete is recursive. Errors are logged and swallowed, so a locked file
                    // can leave the folder in place without stopping the caller.
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Cleanup()
        {
            try
            {
                // Processes are killed before the delete, so files held open by them do not block
                // it.
                KillNotifierProcesses();
                DeleteDirectory(
                    GetNotifierDirectory(
                        GetProductName()
                    )
                );
            }
            catch (Exception ex)
            {
                Logger.Error(
                    ex,
                    ProtectedStrings.Get(0x18B4)
                );
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetProductName()
            => _productInstance.DisplayName;

        private readonly IProductInstance _productInstance;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task CloseNotification()
        {
            try
            {
                // A helper failure is only logged, and the wait and Cleanup still follow.
                StartHelper(
                    ProtectedStrings.Get(0x2E60),
                    ProtectedStrings.Get(0x2E7E)
                );
            }
            catch (Exception ex)
            {
                Logger.Debug(
                    ex,
                    ProtectedStrings.Get(0x2E8C)
                );
            }
            await ContextEx.SwitchToThreadPool(false);
            // Cleanup runs five seconds after the helper call, whether or not the helper started.
            await Task.Delay(TimeSpan.FromSeconds(5));
            Cleanup();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public async Task ShowNotification()
        {
            Logger.Debug(
                ProtectedStrings.Get(0x2ECE)
            );
            string notifierDirectory = GetNotifierDirectory(
                GetProductName()
            );
            string sourcePath = Path.Combine(
                GetInstallDirectory(),
                ProtectedStrings.Get(0x16F8)
            );
            string targetPath = Path.Combine(
                notifierDirectory,
                ProtectedStrings.Get(0x16F8)
            );
            try
            {
                // Deleting the old folder first means each show starts from a fresh copy. A
                // failure anywhere in this block is only logged, and the helper is still started
                // with targetPath.
                DeleteDirectory(
                    notifierDirectory
                );
                Directory.CreateDirectory(
                    notifierDirectory
                );
                File.Copy(
                    sourcePath,
                    targetPath,
                    true
                );
            }
            catch (Exception ex)
            {
                Logger.Error(
                    ex,
                    ProtectedStrings.Get(0x2F1E)
                );
            }
            try
            {
                // targetPath is passed as an argument, so the helper works on the copy and not on
                // the file in the install directory.
                StartHelper(
                    ProtectedStrings.Get(0x2F7C),
                    targetPath
                );
            }
            catch (Exception ex)
            {
                Logger.Debug(
                    ex,
                    ProtectedStrings.Get(0x2F8A)
                );
            }
            await Task.Delay(
                TimeSpan.FromSeconds(60d)
            ).ConfigureAwait(
                false
            );
            // Even if CloseNotification is never called, a shown notification is torn down about
            // sixty seconds later.
            Cleanup();
        }
    }
}
