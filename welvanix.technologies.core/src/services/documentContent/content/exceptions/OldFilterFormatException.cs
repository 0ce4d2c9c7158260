/*
 * Declares another public, serializable exception with only internal constructors, so other
 * assemblies can catch it while only this assembly creates it.
 */
using System;
using System.Runtime.Serialization;

namespace welvanix.technologies.core.services.documentContent.content.exceptions
{
    [Serializable]
    public class OldFilterFormatException : Exception
    {
        internal OldFilterFormatException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        internal OldFilterFormatException()
        {
        }

        internal OldFilterFormatException(string message) : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception available as InnerException for callers that catch this one.
        /// </summary>
        internal OldFilterFormatException(string message, Exception innerException):base(message, innerException)
        {
        }
    }
}
