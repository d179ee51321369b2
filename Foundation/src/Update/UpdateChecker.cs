/*
 * Validates a stored update before it is used. CheckUpdate reads the last UpdateInfo from the
 * historian and rejects it unless its version is newer than the running one. It then passes that
 * info to CheckUpdateFile, which checks that the update file exists and that its byte length
 * matches the recorded size. Each failure is thrown as an UpdateException carrying an UpdateError,
 * and success returns an already completed task.
 */
namespace Foundation.Update
{
    using System.Threading.Tasks;
    using Vpn.ServiceDiscovery;

    internal interface IUpdateChecker
    {
        Task CheckUpdate(UpdateConfig updateConfig);
        Task CheckUpdateFile(UpdateConfig updateConfig, UpdateInfo updateInfo);
    }

    internal enum CheckUpdateResult
    {
        AlreadyChecking,
        NoUpdateInfo,
        UpdateIsOld,
        UpdateFileReady,
        InvalidUpdateFile
    }
}

namespace Foundation.Update
{
    using System.IO;
    using System.Threading.Tasks;
    using Vpn.ServiceDiscovery;

    internal sealed class UpdateChecker : IUpdateChecker
    {
        private readonly IUpdateHistorian _updateHistorian;

        public UpdateChecker(IUpdateHistorian updateHistorian)
        {
            _updateHistorian = Annotations.Check.NotNull(updateHistorian, nameof(updateHistorian));
        }

        /// <summary>
        /// Throws unless the stored update is newer than the running version and its file is valid.
        /// </summary>
        public Task CheckUpdate(UpdateConfig updateConfig)
        {
            var updateInfo = _updateHistorian.GetLastUpdateInfo();
            // A missing info, a null version, or a version equal to or below the current one (for
            // example stored 2.0 against running 2.0) all map to NoUpdateInfo.
            if (updateInfo?.Version == null || updateInfo.Version <= updateConfig.CurrentVersion)
            {
                throw new UpdateException(UpdateError.NoUpdateInfo);
            }

            return CheckUpdateFile(updateConfig, updateInfo);
        }

        public Task CheckUpdateFile(UpdateConfig updateConfig, UpdateInfo updateInfo)
        {
            var updateFile = new FileInfo(updateConfig.UpdateFilePath);
            if (!updateFile.Exists)
            {
                throw new UpdateException(UpdateError.NoUpdateFile);
            }

            // Compares the exact byte length, so a 1000-byte file against a recorded Size of 999
            // fails.
            if (updateFile.Length != updateInfo.Size)
            {
                throw new UpdateException(UpdateError.InvalidUpdateFileSize);
            }

            // Errors are thrown synchronously before any task is returned, so they surface at the
            // call itself rather than from the returned task.
            return Task.CompletedTask;
        }
    }
}
