/*
 * Share type codes: the values 0 to 3 give the base kind, and the top bit, 0x80000000, marks the
 * admin variant of each.
 */
using System;

namespace welvanix.technologies.fileSystem.data.io
{
    [Flags]
    public enum ShareType : UInt32
    {
        DiskDrive = 0x00000000,
        PrintQueue = 0x00000001,
        Device = 0x00000002,
        IPC = 0x00000003,
        DiskDriveAdmin = 0x80000000,
        PrintQueueAdmin = 0x80000001,
        DeviceAdmin = 0x80000002,
        IpcAdmin = 0x80000003,
    }
}
