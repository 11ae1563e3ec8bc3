using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// GET_VIRTUAL_DISK_INFO asked for a GUID member (Identifier, VirtualDiskId). The union holds
    /// 64-bit members, so the GUID sits at offset 8, not right after Version.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct GetVirtualDiskInfoIdentifier
    {
        [FieldOffset(0)]
        public GetVirtualDiskInfoVersion Version;

        [FieldOffset(8)]
        public Guid Identifier;
    }
}
