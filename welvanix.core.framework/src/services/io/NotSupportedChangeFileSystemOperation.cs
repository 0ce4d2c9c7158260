/*
 * Sealed exception type without added members; its constructor only hands the message to
 * Exception.
 */
using System;

namespace welvanix.core.framework.services.io
{

    public sealed class NotSupportedChangeFileSystemOperation
        : Exception
    {
        public NotSupportedChangeFileSystemOperation(string errorMessage)
            : base(errorMessage)
        {
        }
    }
}
