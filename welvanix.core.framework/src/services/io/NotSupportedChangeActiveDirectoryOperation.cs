/*
 * Sealed exception type with no extra state; the constructor just passes its message to Exception.
 */
using System;

namespace welvanix.core.framework.services.io
{
    public sealed class NotSupportedChangeActiveDirectoryOperation
        : Exception
    {
        public NotSupportedChangeActiveDirectoryOperation(string errorMessage)
            : base(errorMessage)
        { }
    }
}
