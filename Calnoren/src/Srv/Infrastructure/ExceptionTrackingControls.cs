/*
 * Routes unhandled exceptions to event tracking in two phases. The static SetupEarlyTracking sets
 * up the exception policy and installs a handler that only buffers app-error events in the static
 * _pendingEvents storage, since no tracker instance exists yet. Initialize then swaps that handler
 * for the instance's OnException, which sends app errors through the meta-event tracker, and
 * starts a background pass over stored events. Events whose tracking fails are appended back to
 * the same storage. Dispose removes the handlers, tears down the policy and disposes the storage.
 */
using Foundation.Common.Diagnostics;
using Foundation.Common.Tracking;
using Foundation.Vpn.Sdk;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Foundation.Common;
using NLog;
using Calnoren.Common.Tracking;

namespace Srv.Infrastructure
{
    internal sealed class ExceptionTrackingControls : IServiceControls, IDisposable
    {
        private static readonly NLog.ILogger Logger;
        /// <summary>
        /// This field is static so the early handler, which has no instance, and the instance
        /// methods share one buffer. It stays null until SetupEarlyTracking runs.
        /// </summary>
        private static TransientStorage _pendingEvents;
        private readonly IExceptionPreviewer _exceptionPreviewer;
        private readonly IMetaEventTracker _metaEventTracker;
        private readonly IEventTracker _eventTracker;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ExceptionTrackingControls(IExceptionPreviewer exceptionPreviewer, IEventTracker eventTracker, IMetaEventTracker metaEventTracker)
        {
            _exceptionPreviewer = exceptionPreviewer ?? throw new ArgumentNullException(nameof(exceptionPreviewer));
            _metaEventTracker = metaEventTracker ?? throw new ArgumentNullException(nameof(metaEventTracker));
            _eventTracker = eventTracker ?? throw new ArgumentNullException(nameof(eventTracker));
        }
        
        private IExceptionPreviewer ExceptionPreviewer
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _exceptionPreviewer;
        }
        
        private IMetaEventTracker MetaEventTracker
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _metaEventTracker;
        }
        
        private IEventTracker EventTracker
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _eventTracker;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupEarlyTracking()
        {
            // Setup sits outside the try, so a failure there reaches the caller. Failures while
            // creating the storage or adding the handler are swallowed and leave early tracking
            // off.
            ExceptionPolicy.Setup();
            try
            {
                _pendingEvents = new TransientStorage();
                ExceptionManager.AddExceptionHandler(OnEarlyException);
            }
            catch
            {
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            // The early handler is removed before OnException is added, so no exception is both
            // buffered and tracked directly.
            ExceptionManager.RemoveExceptionHandler(OnEarlyException);
            // Stored events are sent on a thread-pool task, so Initialize does not wait on the
            // tracker.
            Task.Run(SendStoredEvents);
            ExceptionManager.AddExceptionHandler(OnException);
            ExceptionManager.PreviewException += OnPreviewException;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendStoredEvents()
        {
            // The using block is empty because TrackStoredEvents is handed to the storage as a
            // callback. Any replay happens in the TransientStorage constructor or in its Dispose.
            using (new TransientStorage(TrackStoredEvents))
            {
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackEvent(TrackMetadata metadata)
        {
            try
            {
                EventTracker.Track(metadata.EventName, metadata.Properties);
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "DJCMCLIHHKKICEHEDLGFBLGKEKEKDNAGMNGN");
                // A failed event goes back into the pending storage instead of being dropped.
                _pendingEvents.Append(metadata);
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnEarlyException(ExceptionInfo exceptionInfo)
        {
            try
            {
                // Exceptions are swallowed here so that a failure while buffering cannot raise
                // from inside the exception handler.
                _pendingEvents.Append(WellKnownEvent.BuildAppError(exceptionInfo));
            }
            catch
            {
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPreviewException(object sender, PreviewExceptionEventArgs e) => ExceptionPreviewer?.PreviewException(e);
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnException(ExceptionInfo exceptionInfo)
        {
            if (exceptionInfo == null) throw new ArgumentNullException(nameof(exceptionInfo));
            try
            {
                var appError = exceptionInfo.CreateAppError();
                MetaEventTracker.Track(appError);
            }
            catch (Exception exception)
            {
                // If tracking fails, the exception's message and stack trace are logged, and the
                // report is passed to ExceptionPolicy instead.
                Logger.Error(exception, "AFKOENCCDNGJKDIBKOJICFNMGFPDHLCLMPOL", new object[]{exceptionInfo.Message, exceptionInfo.StackTrace});
                ExceptionPolicy.ReportException(exceptionInfo);
            }
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            ExceptionManager.RemoveExceptionHandler(OnException);
            ExceptionManager.PreviewException -= OnPreviewException;
            ExceptionPolicy.Teardown();
            // The call is null-conditional because the storage exists only after
            // SetupEarlyTracking has created it.
            _pendingEvents?.Dispose();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ExceptionTrackingControls()
        {
            Logger = NLog.LogManager.GetCurrentClassLogger();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackStoredEvents(IEnumerable<TrackMetadata> events)
        {
            foreach (var metadata in events)
            {
                TrackEvent(metadata);
            }
        }
    }
}
