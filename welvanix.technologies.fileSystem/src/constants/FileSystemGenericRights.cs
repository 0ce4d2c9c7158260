/*
 * Bit flags for the four generic rights in the top four bits of a 32-bit mask, plus their union.
 */
using System;

namespace welvanix.technologies.fileSystem.constants
{
    public static class FileSystemGenericRights
    {
        public const UInt32 AnyGenericAccessRight = 0xFU << 28;

        public const UInt32 GenericRead = 1U << 31;
        public const UInt32 GenericWrite = 1U << 30;
        public const UInt32 GenericExecute = 1U << 29;
        public const UInt32 GenericAll = 1U << 28;
    }
}
