using System;
using System.IO;
using System.Threading;
using Foundation.Annotations;
using NLog;

namespace Foundation.Common.Threading
{
    /// <summary>
    /// A named signal between processes: NotifyAll in one process reaches the handlers registered under the same name in others.
    /// </summary>
    /// <remarks>
    /// Mono keeps named wait handles inside one process, so the signal is a file in the temp folder:
    /// each NotifyAll appends a byte, and a registered handler runs when it sees the file grow.
    /// </remarks>
    public sealed class AppNotify : IDisposable
    {
        public static readonly string ClientHubApp = "ClientHubApp";

        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(200);

        private readonly object _sync = new object();
        private readonly string _signalPath;
        private Timer _timer;
        private Action _handler;
        private long _seenLength;
        private bool _disposed;

        public AppNotify(string name)
        {
            _signalPath = Path.Combine(Path.GetTempPath(), Check.NotEmpty(name, nameof(name)) + ".notify");
        }

        public void NotifyAll()
        {
            using (var stream = new FileStream(_signalPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            {
                stream.WriteByte(1);
            }
        }

        /// <summary>
        /// Calls <paramref name="handler"/> on a pool thread for each later NotifyAll under this name.
        /// </summary>
        public void RegisterNotificationHandler(Action handler)
        {
            lock (_sync)
            {
                _handler = Check.NotNull(handler, nameof(handler));
                _seenLength = GetSignalLength();
                _timer = new Timer(Poll, null, PollInterval, Timeout.InfiniteTimeSpan);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _timer?.Dispose();
            }
        }

        private long GetSignalLength()
        {
            var file = new FileInfo(_signalPath);
            return file.Exists ? file.Length : 0;
        }

        private void Poll(object state)
        {
            try
            {
                long length = GetSignalLength();
                if (length != _seenLength)
                {
                    _seenLength = length;
                    _handler();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Notification handler for {0} failed.", _signalPath);
            }
            lock (_sync)
            {
                if (!_disposed)
                {
                    _timer.Change(PollInterval, Timeout.InfiniteTimeSpan);
                }
            }
        }
    }
}
