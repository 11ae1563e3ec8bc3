namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.CodeDom.Compiler;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Manually", "N/A")]
    public struct Oem
    {
        [FieldOffset(0)]
        public uint dwOemId;
        [FieldOffset(0)]
        public ushort wProcessorArchitecture;
        [FieldOffset(2)]
        public ushort wReserved;
    }

    [GeneratedCode("Manually", "N/A")]
    public struct SystemInfo
    {
        // union
        public Oem stOem;
        // end union
        public uint dwPageSize;
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public IntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort dwProcessorLevel;
        public ushort dwProcessorRevision;
    }
}
