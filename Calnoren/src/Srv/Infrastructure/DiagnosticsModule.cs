/*
 * Registers the diagnostics services: a singleton IExceptionPreviewer wrapped by the
 * TargetAssemblyVersion and OutOfMemoryException previewer decorators, and the
 * ExceptionTrackingControls singleton.
 */
using System;
using System.Runtime.CompilerServices;
using Foundation.Common.Diagnostics;
using Foundation.Vpn.Sdk;

#nullable enable

namespace Srv.Infrastructure
{
    internal class DiagnosticsModule : IServiceModule
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Register(IServiceRegistrar registrar)
        {
            if (registrar == null) throw new ArgumentNullException(nameof(registrar));
            registrar.RegisterSingleton<IExceptionPreviewer, ExceptionPreviewer>();
            // Both decorator registrations come after the base IExceptionPreviewer registration
            // they wrap.
            registrar.RegisterSingletonDecorator<IExceptionPreviewer, TargetAssemblyVersionPreviewerDecorator>();
            registrar.RegisterSingletonDecorator<IExceptionPreviewer, OutOfMemoryExceptionPreviewerDecorator>();
            registrar.RegisterSingleton<ExceptionTrackingControls>();
        }
    }
}
