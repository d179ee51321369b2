using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace Calnoren.Tests.Service
{
    /// <summary>
    /// Runs the backend stand-in (bin/Backend.exe) at the tests' BackendAddress, with the tests' data file when there is one.
    /// </summary>
    public sealed class BackendFixture : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder, then into bin.
        /// </summary>
        public static readonly string InstallDirectory =
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "bin"));

        private readonly Process _process;

        public BackendFixture()
        {
            Address = ConfigurationManager.AppSettings["BackendAddress"];
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend-data.json");
            // Paths are quoted. The data file is passed only if it sits in the output folder.
            string arguments = $"\"{Path.Combine(InstallDirectory, "Backend.exe")}\" {Address}" + (File.Exists(data) ? $" \"{data}\"" : string.Empty);
            _process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });

            // Polls up to 100 times, 100 ms apart (about 10 s), until TestApi/State answers. If it
            // never answers, the constructor still returns and the tests fail on their first call.
            for (int i = 0; i < 100 && Post("TestApi/State", "{}") == null; i++)
            {
                Thread.Sleep(100);
            }
        }

        public string Address { get; }

        /// <summary>
        /// Posts a call to the stand-in; null when it does not answer.
        /// </summary>
        public string Post(string call, string json)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The call is appended straight to Address, so the configured address must end
                    // with a slash.
                    return client.UploadString(Address + call, json);
                }
            }
            catch (WebException)
            {
                // WebClient throws WebException both when nothing answers and when the answer is
                // an HTTP error status, so both give null.
                return null;
            }
        }

        public void Dispose()
        {
            _process.Kill();
            // Waits until the process has really ended before its handle is released.
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
