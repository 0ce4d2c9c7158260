using System;

namespace welvanix.core.framework.exceptions
{
    /// <summary>
    ///     An exception that indicates that the login user function has failed.
    /// </summary>
    public sealed class LogonUserException : Exception
    {
        /// <summary>
        /// Gets the user name that should be logged in.
        /// </summary>
        public string UserName { get; }

        /// <inheritdoc/>
        public override string Message { get; }

        /// <summary>
        ///     Gets the native error code of the exception.
        /// </summary>
        public int NativeErrorCode { get; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="LogonUserException"/> class.
        /// </summary>
        /// <param name="userName">
        ///     The user name to log in.
        /// </param>
        /// <param name="message">
        ///     The description of the error.
        /// </param>
        /// <param name="nativeErrorCode">
        ///     The native error code.
        /// </param>
        public LogonUserException(string userName, string message, int nativeErrorCode)
        {
            UserName = userName;
            // Message is overridden and the base constructor gets no message, so only this value
            // is reported. ToString returns just this text, with no type name, stack trace or
            // inner exception.
            Message = message;
            NativeErrorCode = nativeErrorCode;
        }

        /// <inheritdoc/>
        public override string ToString() => Message;
    }
}
