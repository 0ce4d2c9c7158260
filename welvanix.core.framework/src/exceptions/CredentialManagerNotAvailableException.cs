using System;

namespace welvanix.core.framework.exceptions
{
    /// <summary>
    ///     Provides an exception that will be thrown if no secure credential store is
    ///     available.
    /// </summary>
    public sealed class CredentialManagerNotAvailableException : Exception
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="CredentialManagerNotAvailableException"/> class.
        /// </summary>
        /// <param name="e">
        ///     The occurred runtime exception.
        /// </param>
        public CredentialManagerNotAvailableException(Exception e) : base(e.Message , e)
        {
        }
    }
}
