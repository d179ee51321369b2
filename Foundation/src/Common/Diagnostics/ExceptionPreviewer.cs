using System;
using System.Threading;
using Foundation.Annotations;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// The innermost previewer: ignores the exceptions that only mean a thread or an operation was stopped.
    /// </summary>
    public class ExceptionPreviewer : IExceptionPreviewer
    {
        public void PreviewException(PreviewExceptionEventArgs e)
        {
            if (e.Exception is OperationCanceledException || e.Exception is ThreadAbortException)
            {
                e.Ignore = true;
            }
        }
    }

    /// <summary>
    /// Records the version of the assembly whose code threw, then passes on.
    /// </summary>
    public class TargetAssemblyVersionPreviewerDecorator : IExceptionPreviewer
    {
        private readonly IExceptionPreviewer _next;

        public TargetAssemblyVersionPreviewerDecorator(IExceptionPreviewer next)
        {
            _next = Check.NotNull(next, nameof(next));
        }

        public void PreviewException(PreviewExceptionEventArgs e)
        {
            e.TargetAssemblyVersion = e.Exception?.TargetSite?.DeclaringType?.Assembly.GetName().Version?.ToString();
            _next.PreviewException(e);
        }
    }

    /// <summary>
    /// Marks an out-of-memory exception fatal and stops there, so no further previewer allocates for it.
    /// </summary>
    public class OutOfMemoryExceptionPreviewerDecorator : IExceptionPreviewer
    {
        private readonly IExceptionPreviewer _next;

        public OutOfMemoryExceptionPreviewerDecorator(IExceptionPreviewer next)
        {
            _next = Check.NotNull(next, nameof(next));
        }

        public void PreviewException(PreviewExceptionEventArgs e)
        {
            if (e.Exception is OutOfMemoryException)
            {
                e.IsFatal = true;
                return;
            }

            _next.PreviewException(e);
        }
    }
}
