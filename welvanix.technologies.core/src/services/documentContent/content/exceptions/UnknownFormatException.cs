/*
 * Declares a public, serializable exception whose constructors are all internal, so it can be
 * caught anywhere but created only inside this assembly.
 */
using System;
using System.Runtime.Serialization;

namespace welvanix.technologies.core.services.documentContent.content.exceptions
{
    [Serializable]
    public class UnknownFormatException : Exception
    {
        /// <summary>
        /// Used when deserializing; with no added fields, the base constructor restores all state.
        /// </summary>
        internal UnknownFormatException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        internal UnknownFormatException()
        {
        }

        internal UnknownFormatException(string message) : base(message)
        {
        }

        internal UnknownFormatException(string message, Exception innerException):base(message, innerException)
        {
        }
    }
}
