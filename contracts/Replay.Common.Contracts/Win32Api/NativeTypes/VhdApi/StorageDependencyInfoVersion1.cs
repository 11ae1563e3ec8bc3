/*
 * Buffer for the storage dependency query, with room for one type-1 entry.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// STORAGE_DEPENDENCY_INFO with room for one STORAGE_DEPENDENCY_INFO_TYPE_1 entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StorageDependencyInfoVersion1
    {
        public uint Version;

        /// <summary>
        /// The number of entries filled in; this layout has room for exactly one.
        /// </summary>
        public uint NumberEntries;

        public uint DependencyTypeFlags;

        public uint ProviderSpecificFlags;

        public VirtualStorageType VirtualStorageType;
    }
}
