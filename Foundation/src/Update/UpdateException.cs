using Foundation.Annotations;
using System;
using System.Runtime.Serialization;

namespace Foundation.Update
{
    /// <summary>
    /// <see cref="Exception"/> specific for the updater service. Can hold an error code
    /// used to determine where execution failed.
    /// </summary>
    [Serializable]
    public class UpdateException : Exception
    {
        /// <summary>
        /// Set only at construction or deserialization and never changed afterwards.
        /// </summary>
        private readonly UpdateError _error;

        /// <summary>
        /// Initializes the exception for the updater service.
        /// </summary>
        /// <param name="message">The message to supply.</param>
        public UpdateException(string message)
            : this(UpdateError.Unknown, message, null)
        { }

        /// <summary>
        /// Initializes the exception for the updater service.
        /// </summary>
        /// <param name="message">The message to supply.</param>
        /// <param name="inner">The inner exception to supply.</param>
        public UpdateException(string message, Exception inner)
            : this(UpdateError.Unknown, message, inner)
        { }

        /// <summary>
        /// Initializes the exception for the updater service.
        /// </summary>
        /// <param name="updaterError">A specific updater error.</param>
        public UpdateException(UpdateError updaterError)
            : this(updaterError, string.Empty, null)
        { }

        /// <summary>
        /// Initializes the exception for the updater service.
        /// </summary>
        /// <param name="updaterError">A specific updater error.</param>
        /// <param name="message">The message to supply.</param>
        public UpdateException(UpdateError updaterError, string message)
            : this(updaterError, message, null)
        { }

        /// <summary>
        /// All public constructors end here. The ones that take only a message use
        /// UpdateError.Unknown.
        /// </summary>
        private UpdateException(UpdateError updaterError, string message,
                                Exception inner)
            : base(message, inner)
        {
            _error = updaterError;
        }

        /// <summary>
        /// Initializes the exception for the updater service.
        /// </summary>
        /// <param name="info"><see cref="SerializationInfo"/>.</param>
        /// <param name="context"><see cref="StreamingContext"/>.</param>
        protected UpdateException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The "Error" key must match the one written in GetObjectData, or deserialization
            // fails.
            _error = (UpdateError)info.GetValue("Error", typeof(UpdateError));
        }

        /// <summary>
        /// Gets the error code set by the updater service.
        /// </summary>
        public UpdateError Error
        {
            get { return _error; }
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The result does not include the stack trace. For example, InvalidUpdateFileExitCode
            // with "ExitCode: 1" gives "InvalidUpdateFileExitCode - ExitCode: 1".
            string message = Error.ToString();
            if (!string.IsNullOrEmpty(Message))
            {
                // An empty message leaves only the error code name, with no trailing separator.
                message += " - " + Message;
            }

            return message;
        }

        /// <inheritdoc />
        public override void GetObjectData(SerializationInfo info,
                                           StreamingContext context)
        {
            base.GetObjectData(info, context);
            // The code is stored under "Error" so the protected serialization constructor can
            // restore it.
            info.AddValue("Error", Error);
        }
    }
}
