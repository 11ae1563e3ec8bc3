using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// STORAGE_DEPENDENCY_INFO with room for one STORAGE_DEPENDENCY_INFO_TYPE_2 entry. The
    /// strings point into the caller's buffer, so they stay raw pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StorageDependencyInfoVersion2
    {
        public uint Version;

        public uint NumberEntries;

        public uint DependencyTypeFlags;

        public uint ProviderSpecificFlags;

        public VirtualStorageType VirtualStorageType;

        public uint AncestorLevel;

        public IntPtr DependencyDeviceName;

        public IntPtr HostVolumeName;

        public IntPtr DependentVolumeName;

        public IntPtr DependentVolumeRelativePath;
    }
}
