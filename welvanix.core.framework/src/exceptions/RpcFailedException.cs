using System;

namespace welvanix.core.framework.exceptions
{
    /// <summary>
    ///     An exception that indicates that a transmitted RPC command has failed.
    /// </summary>
    public sealed class RpcFailedException : Exception
    {
        /// <summary>
		///     Gets an application defined exception error code.
		/// </summary>
		public int ErrorCode { get; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="RpcFailedException"/> class.
        /// </summary>
        /// <param name="errorCode">
        ///     The error code to use.
        /// </param>
        /// <param name="innerException">
        ///     The inner exception to use.
        /// </param>
        public RpcFailedException(int errorCode, Exception innerException) : base(innerException.Message, innerException)
        {
            // The base call reads innerException.Message, so a null innerException throws before
            // ErrorCode is set.
            ErrorCode = errorCode;
        }
	}
}
