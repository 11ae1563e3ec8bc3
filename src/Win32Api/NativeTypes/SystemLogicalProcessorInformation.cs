namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// SYSTEM_LOGICAL_PROCESSOR_INFORMATION: the logical processors (mask) a relationship covers;
    /// Relationship 0 is a core, 3 a package. Reserved stands for the union of the other kinds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SystemLogicalProcessorInformation
    {
        public const int RelationProcessorCore = 0;
        public const int RelationProcessorPackage = 3;

        public UIntPtr ProcessorMask;
        public int Relationship;
        public ulong Reserved0;
        public ulong Reserved1;
    }
}
