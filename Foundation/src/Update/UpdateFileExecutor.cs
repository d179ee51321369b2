/*
 * Runs a downloaded installer with /VERYSILENT in a hidden process started without the shell, and
 * can wait for it to end and check its exit code.
 */
using System.Diagnostics;
using Foundation.Annotations;

namespace Foundation.Update
{
    internal sealed class UpdateFileExecutor : IUpdateFileExecutor
    {
        public void RunUpdate(string updateFileName, bool waitForExit)
        {
            Check.NotEmpty(updateFileName, nameof(updateFileName));

            // With UseShellExecute false, updateFileName must be an executable, not a document or
            // URL.
            var startInfo = new ProcessStartInfo(updateFileName, "/VERYSILENT");
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;

            using (Process process = Process.Start(startInfo))
            {
                // Process.Start returns null when no new process was started.
                if (process == null)
                {
                    throw new UpdateException(UpdateError.InvalidUpdateFileProcess);
                }

                // Without waiting the exit code is never checked; the handle is disposed while the
                // installer keeps running.
                if (waitForExit)
                {
                    process.WaitForExit();

                    // Any non-zero code fails, e.g. ToString gives "InvalidUpdateFileExitCode -
                    // ExitCode: 5".
                    if (process.ExitCode != 0)
                    {
                        throw new UpdateException(UpdateError.InvalidUpdateFileExitCode,
                                                   $"ExitCode: {process.ExitCode}");
                    }
                }
            }
        }
    }
}
