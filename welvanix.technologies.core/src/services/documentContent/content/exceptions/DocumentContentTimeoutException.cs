/*
 * Declares a public, serializable exception type whose four constructors are all internal, so
 * other assemblies can catch it but only this assembly can create it.
 */
using System;
using System.Runtime.Serialization;

namespace welvanix.technologies.core.services.documentContent.content.exceptions
{
    [Serializable]
    public class DocumentContentTimeoutException : Exception
    {
        /// <summary>
        /// Restores only the base Exception state, since the class adds no fields of its own.
        /// </summary>
        internal DocumentContentTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        internal DocumentContentTimeoutException()
        {
        }

        internal DocumentContentTimeoutException(string message) : base(message)
        {
        }

        internal DocumentContentTimeoutException(string message, Exception innerException):base(message, innerException)
        {
        }
    }
}
