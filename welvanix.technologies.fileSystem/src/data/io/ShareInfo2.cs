/*
 * Sequential-layout struct for marshalling share records to and from native code. Field order and
 * types fix the memory layout, so reordering or retyping a field breaks interop.
 */
using System;
using System.Runtime.InteropServices;

namespace welvanix.technologies.fileSystem.data.io
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    [Serializable]
    public struct ShareInfo2
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string NetName;
        public ShareType ShareType;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Remark;
        public uint Permissions;
        public int MaxUses;
        public uint CurrentUses;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Password;
    }
}
