namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// SYSTEM_LOGICAL_PROCESSOR_INFORMATION (24 bytes on x86, 32 on x64): the logical processors
    /// (one bit each) a relationship covers, 0 RelationProcessorCore or 3 RelationProcessorPackage
    /// among others; the 16-byte union is not read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SystemLogicalProcessorInformation
    {
        public UIntPtr ProcessorMask;
        public int Relationship;
        public ulong Reserved0;
        public ulong Reserved1;
    }
}
