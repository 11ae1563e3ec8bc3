/*
 * Reports the progress of an asynchronous virtual disk operation.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// VIRTUAL_DISK_PROGRESS.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VirtualDiskProgress
    {
        public uint OperationStatus;

        /// <summary>
        /// The fraction done is CurrentValue / CompletionValue; for example, 250 of 1000 is 25%.
        /// </summary>
        public ulong CurrentValue;

        public ulong CompletionValue;
    }
}
