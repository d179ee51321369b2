using Foundation.Common.Data;
using Foundation.Common.Tracking;
using Foundation.Common.Tracking.Declarative;

namespace Foundation.Common.Diagnostics
{
    /// <summary>
    /// What is reported of an exception once the previewers have seen it.
    /// </summary>
    public class ExceptionInfo
    {
        internal ExceptionInfo(PreviewExceptionEventArgs e)
        {
            Type = e.Exception.GetType().FullName;
            Message = e.Exception.Message;
            StackTrace = e.Exception.ToString();
            IsFatal = e.IsFatal;
            TargetAssemblyVersion = e.TargetAssemblyVersion;
        }

        public string Type { get; }

        public string Message { get; }

        /// <summary>
        /// The full text of the exception, inner exceptions included.
        /// </summary>
        public string StackTrace { get; }

        public bool IsFatal { get; }

        public string TargetAssemblyVersion { get; }

        /// <summary>
        /// The "app_error" event reporting this exception.
        /// </summary>
        public IAppErrorEvent CreateAppError()
        {
            var appError = DataContract.Create<IAppErrorEvent>();
            appError.Type = Type;
            appError.Message = Message;
            appError.StackTrace = StackTrace;
            appError.Fatal = IsFatal ? 1 : 0;
            appError.TargetAssemblyVersion = TargetAssemblyVersion;
            return appError;
        }
    }

    /// <summary>
    /// The tracking event sent for a reported exception.
    /// </summary>
    [EventMetadata("app_error")]
    public interface IAppErrorEvent : IMetaEvent<IAppErrorEvent>
    {
        string Type { get; set; }

        string Message { get; set; }

        string StackTrace { get; set; }

        int Fatal { get; set; }

        string TargetAssemblyVersion { get; set; }
    }
}
