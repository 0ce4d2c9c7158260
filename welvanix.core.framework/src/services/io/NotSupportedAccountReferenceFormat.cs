/*
 * Sealed exception type that adds no state; its constructor only forwards the message.
 */
using System;

namespace welvanix.core.framework.services.io
{
    public sealed class NotSupportedAccountReferenceFormat
        : Exception
    {
        public NotSupportedAccountReferenceFormat(string errorMessage)
            : base(errorMessage)
        { }
    }
}
