namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;

    using Replay.Common.Contracts.Win32Api.NativeTypes;

    [GeneratedCode("Manually", "N/A")]
    public struct SetDiskAttributes
    {
        public uint Version;

        [MarshalAs(UnmanagedType.U1)]
        public bool Persist;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3, ArraySubType = UnmanagedType.U1)]
        public bool[] Reserved1;

        public DiskAttributes Attributes;

        public DiskAttributes AttributesMask;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public uint[] Reserved2;
    }
}
