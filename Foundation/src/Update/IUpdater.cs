/*
 * Contract for a disposable updater that runs on an interval or once, exposes an UpdateFileReady
 * handler, and can check readiness and run the update.
 */
namespace Foundation.Update
{
    using System;
    using System.Threading.Tasks;

    internal interface IUpdater : IDisposable
    {
        EventHandler UpdateFileReady { get; set; }

        void Start(TimeSpan interval, bool once);

        Task<bool> IsUpdateReady();

        Task RunUpdate();
    }
}
