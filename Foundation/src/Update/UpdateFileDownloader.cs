/*
 * Downloads an update installer into a temp file named after its version, next to the configured
 * update path, then puts it at that path. Download first calls DownloadFileToDisk. That method
 * reuses an existing temp file whose length already equals UpdateInfo.Size; otherwise it builds a
 * request through GetWebRequest and GetWebRequestUri and checks the size once the download ends.
 * CopyDownloadedFile then lifts a deny rule for the current Windows user and the read-only flag on
 * any existing target, deletes it and moves the temp file in. DeleteUpdateFile removes the target
 * and ignores any failure.
 */
using System;
using System.IO;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Foundation.Annotations;
using Foundation.Extensions;
using Foundation.Vpn.ServiceDiscovery;

namespace Foundation.Update
{
    internal sealed class UpdateFileDownloader : IUpdateFileDownloader
    {
        /// <summary>
        /// Set on each request as WebRequest.Timeout in milliseconds, so 30000.
        /// </summary>
        private static readonly TimeSpan WebRequestTimeout =
            TimeSpan.FromSeconds(30);

        /// <summary>
        /// Final location of the installer; its directory also holds the temporary download.
        /// </summary>
        private readonly string _updateFilePath;
        private readonly Version _currentVersion;
        private readonly string _clientTag;
        private readonly bool _isPremium;
        private readonly string _userHash;

        /// <summary>
        /// The strings must be non-empty and the version non-null; they feed the query string and
        /// the user agent.
        /// </summary>
        public UpdateFileDownloader(string updateFilePath, Version currentVersion,
            string clientTag, bool isPremium, string userHash)
        {
            _updateFilePath = Check.NotEmpty(updateFilePath, nameof(updateFilePath));
            _currentVersion = Check.NotNull(currentVersion, nameof(currentVersion));
            _clientTag = Check.NotEmpty(clientTag, nameof(clientTag));
            _isPremium = isPremium;
            _userHash = Check.NotEmpty(userHash, nameof(userHash));
        }

        public async Task Download(UpdateInfo updateInfo, CancellationToken cancellationToken)
        {
            Check.NotNull(updateInfo, nameof(updateInfo));

            // The copy runs only after the download returns and passes the size check, so a thrown
            // UpdateException leaves any existing update file in place.
            CopyDownloadedFile(await DownloadFileToDisk(updateInfo, cancellationToken), _updateFilePath);
        }

        public void DeleteUpdateFile()
        {
            try
            {
                // Every exception is swallowed, for example a file in use or denied access, so
                // callers get no sign that the file remains.
                File.Delete(_updateFilePath);
            }
            catch
            { }
        }

        private static void CopyDownloadedFile(string tempPath, string updateFilePath)
        {
            var updateFile = new FileInfo(updateFilePath);
            // ACL and attribute changes apply only to an existing target; File.Delete on a missing
            // path does not throw.
            if (updateFile.Exists)
            {
                // Only Windows has the deny rule to lift (Mono implements neither WindowsIdentity.User nor file ACLs).
                var currentUser = Environment.OSVersion.Platform == PlatformID.Win32NT ? WindowsIdentity.GetCurrent().User : null;
                if (currentUser != null)
                {
                    var fileSecurity = File.GetAccessControl(updateFilePath);
                    // A FullControl deny rule for the current user would block deleting the old
                    // file, so it is removed first.
                    fileSecurity.RemoveAccessRule(new FileSystemAccessRule(
                        currentUser, FileSystemRights.FullControl, AccessControlType.Deny));
                    File.SetAccessControl(updateFilePath, fileSecurity);
                }

                // File.Delete fails on a read-only file, so the flag is cleared before the delete
                // below.
                updateFile.Attributes &= ~FileAttributes.ReadOnly;
            }

            // File.Move fails when the destination exists, hence the delete first; between the two
            // calls the update path has no file.
            File.Delete(updateFilePath);
            File.Move(tempPath, updateFilePath);
        }

        private string GetUserAgent()
        {
            string osVersion = Environment.OSVersion.Version.ToString(2);
            // ToString(3) needs a version with at least three components, or it throws.
            string updaterVersion = _currentVersion.ToString(3);

            return $"Windows/{osVersion} (Updater/{updaterVersion})";
        }

        private WebRequest GetWebRequest(Uri uri)
        {
            WebRequest webRequest = WebRequest.Create(GetWebRequestUri(uri));
            var httpRequest = webRequest as HttpWebRequest;
            // Only HTTP requests get the user agent; other schemes skip it.
            if (httpRequest != null)
            {
                httpRequest.UserAgent = GetUserAgent();
            }

            return webRequest;
        }

        private Uri GetWebRequestUri(Uri uri)
        {
            // Local file URIs are used unchanged, with no query arguments.
            if (uri.IsFile)
            {
                return uri;
            }

            var uriBuilder = new UriBuilder(uri);
            if (uriBuilder.Uri.IsDefaultPort)
            {
                uriBuilder.Port = -1;
            }

            // Arguments are added in this order; only the version, tag, premium flag, OS version
            // and user hash vary.
            uriBuilder.AddQueryArgument("currentVersion", _currentVersion);
            uriBuilder.AddQueryArgument("offset", 0);
            uriBuilder.AddQueryArgument("os", string.Empty);
            uriBuilder.AddQueryArgument("clientTag", _clientTag);
            uriBuilder.AddQueryArgument("isPremium", _isPremium ? 1 : 0);
            uriBuilder.AddQueryArgument("architecture", 1);
            uriBuilder.AddQueryArgument("windowsVersion",
                Environment.OSVersion.Version.ToString(3));
            uriBuilder.AddQueryArgument("userHash", _userHash);

            return uriBuilder.Uri;
        }

        private async Task<string> DownloadFileToDisk(UpdateInfo updateInfo,
                                                      CancellationToken cancellationToken)
        {
            // Naming by target version lets a finished download of the same version be reused,
            // e.g. version 2.1.0 gives updater.2.1.0.exe.
            string tempFileName = $"updater.{updateInfo.Version}.exe";
            string updateDirectory = Path.GetDirectoryName(_updateFilePath);
            // GetDirectoryName yields null for a root path and empty for a bare file name; both
            // stop here.
            if (string.IsNullOrEmpty(updateDirectory))
            {
                throw new UpdateException(UpdateError.InvalidUpdateDirectory);
            }

            string tempFilePath = Path.Combine(updateDirectory, tempFileName);
            int expectedFileLength = updateInfo.Size;
            var updateFile = new FileInfo(tempFilePath);
            // Only the length is compared, not content: with Size 5242880 a 5242880-byte file
            // skips the network entirely.
            if (updateFile.Exists && updateFile.Length == expectedFileLength)
            {
                return tempFilePath;
            }

            var webRequest = GetWebRequest(updateInfo.Uri);
            webRequest.Timeout = (int)WebRequestTimeout.TotalMilliseconds;
            await webRequest.ResumeDownloadFile(tempFilePath, cancellationToken);

            updateFile = new FileInfo(tempFilePath);
            // A missing, short or oversized file fails, and the temp file is left on disk.
            if (!updateFile.Exists || updateFile.Length != expectedFileLength)
            {
                throw new UpdateException(UpdateError.InvalidUpdateFileSize);
            }

            return tempFilePath;
        }
    }
}
