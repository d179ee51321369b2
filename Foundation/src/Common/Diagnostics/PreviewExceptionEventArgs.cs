using System;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// An exception on its way to the handlers, with what the previewers found out about it.
    /// </summary>
    public class PreviewExceptionEventArgs : EventArgs
    {
        public PreviewExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        /// <summary>
        /// True when the exception is not to be handed to the handlers.
        /// </summary>
        public bool Ignore { get; set; }

        public bool IsFatal { get; set; }

        /// <summary>
        /// The version of the assembly whose code threw.
        /// </summary>
        public string TargetAssemblyVersion { get; set; }
    }
}
