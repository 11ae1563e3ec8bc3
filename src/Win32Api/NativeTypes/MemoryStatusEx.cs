namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// MEMORYSTATUSEX; Length must be set to the structure size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
