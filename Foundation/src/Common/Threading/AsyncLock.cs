using System;
using System.Threading;
using System.Threading.Tasks;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// A mutual-exclusion lock that can be taken synchronously or awaited; disposing the returned handle releases it.
    /// </summary>
    public sealed class AsyncLock : IDisposable
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public IDisposable Lock()
        {
            _semaphore.Wait();
            return Disposable.Create(() => _semaphore.Release());
        }

        public async Task<IDisposable> LockAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            return Disposable.Create(() => _semaphore.Release());
        }

        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
