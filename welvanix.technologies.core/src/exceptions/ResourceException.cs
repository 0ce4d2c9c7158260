/*
 * Defines the resource exception hierarchy. The base keeps the URI and a native error code and
 * message, and the two subclasses build the exception message from the URI.
 */
using System;
using System.Security.AccessControl;

namespace welvanix.technologies.core.exceptions
{
    public class ResourceException : Exception
    {
        /// <summary>
        /// Uri can only be set through the constructor, while the native error fields stay writable
        /// afterwards.
        /// </summary>
        public string Uri { get; private set; }
        public int NativeErrorCode { get; set; }
        public string NativeErrorMessage { get; set; }

        public ResourceException(string message, string uri, int nativeErrorCode, string nativeErrorMessage)
            :base(message)
        {
            Uri = uri;
            NativeErrorCode = nativeErrorCode;
            NativeErrorMessage = nativeErrorMessage;
        }
    }

    public class ResourceAlreadyExistException : ResourceException
    {
        /// <summary>
        /// For a uri of "share1" the message is "share1 already exist". A null uri yields just "
        /// already exist", because string concatenation treats null as empty.
        /// </summary>
        public ResourceAlreadyExistException(string uri, int nativeErrorCode, string nativeErrorMessage)
            :base(uri + " already exist", uri, nativeErrorCode, nativeErrorMessage)
        {
        }
    }

    public class ResourceNotFoundException : ResourceException
    {
        /// <summary>
        /// Builds the message the same way with " not found". ContainerNotFoundException and
        /// DocumentNotFoundException inherit this message.
        /// </summary>
        public ResourceNotFoundException(string uri, int nativeErrorCode, string nativeErrorMessage)
            : base(uri + " not found", uri, nativeErrorCode, nativeErrorMessage)
        {
        }
    }
}
