namespace Foundation.Update
{
    using System.Threading.Tasks;
    using Vpn.ServiceDiscovery;

    internal interface IUpdateChecker
    {
        /// <summary>
        /// Checks for a newer version using the given configuration.
        /// </summary>
        Task CheckUpdate(UpdateConfig updateConfig);
        /// <summary>
        /// Validates the installer against updateInfo, which is why file size, hash and signature
        /// codes exist.
        /// </summary>
        Task CheckUpdateFile(UpdateConfig updateConfig, UpdateInfo updateInfo);
    }

    /// <summary>
    /// AlreadyChecking reports an overlapping request; UpdateIsOld means the offered version is not
    /// newer.
    /// </summary>
    internal enum CheckUpdateResult
    {
        AlreadyChecking,
        NoUpdateInfo,
        UpdateIsOld,
        UpdateFileReady,
        InvalidUpdateFile
    }
}
