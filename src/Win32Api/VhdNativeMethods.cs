/*
 * Declares P/Invoke signatures for the VirtDisk.dll virtual-disk API. OpenVirtualDisk or
 * CreateVirtualDisk yields a SaferFileHandle, and the attach, detach, query, metadata and
 * maintenance calls take that handle. Every function returns a Win32 error code as UInt32, with
 * zero meaning success, and nothing here turns it into an exception. Versioned parameter blocks
 * get one overload per version sharing an EntryPoint, chosen by the ref struct type. An entry
 * point missing from the loaded DLL raises EntryPointNotFoundException only on its first call.
 */
namespace Replay.Common.Implementation.Win32Api
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32.SafeHandles;
    using Replay.Common.Contracts.Win32Api.NativeTypes;
    using Replay.Common.Implementation.Win32Api.NativeTypes;
    using VhdApi = Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi;

    /// <summary>
    /// Internal and static, so these bindings are reachable only from this assembly, and each one
    /// is resolved lazily the first time it is called.
    /// </summary>
    internal static class VhdNativeMethods
    {
        #region Methods

        /// <summary>
        /// CharSet Unicode makes parentPath marshal as a UTF-16 string.
        /// </summary>
        [DllImport("VirtDisk.dll", CharSet = CharSet.Unicode, EntryPoint = "AddVirtualDiskParent")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 AddVirtualDiskParent(
             SaferFileHandle virtualDiskHandle,
             String parentPath);

        /// <summary>
        /// securityDescriptor may be IntPtr.Zero for default security. parameters goes by
        /// reference, so the native side reads the caller's struct in place. An overlapped value of
        /// IntPtr.Zero makes the call block until the attach finishes.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "AttachVirtualDisk")]
        public static extern UInt32 AttachVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             IntPtr securityDescriptor,
             VhdApi.AttachVirtualDiskFlags flags,
             UInt32 providerSpecificFlags,
             ref VhdApi.AttachVirtualDiskParameters parameters,
             IntPtr overlapped);

        [DllImport("VirtDisk.dll", EntryPoint = "BreakMirrorVirtualDisk")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 BreakMirrorVirtualDisk(
             SaferFileHandle virtualDiskHandle);

        [DllImport("VirtDisk.dll", EntryPoint = "CompactVirtualDisk")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        public static extern UInt32 CompactVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             VhdApi.CompactVirtualDiskFlags flags,
             ref VhdApi.CompactVirtualDiskParameters parameters,
             IntPtr overlapped);

        /// <summary>
        /// Both CreateVirtualDisk overloads bind the same export. The native function picks the
        /// layout from the Version member at the start of the parameter block, so the value stored
        /// there must match the struct type of this overload. The handle comes back through the out
        /// parameter.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "CreateVirtualDisk", CharSet = CharSet.Unicode)]
        public static extern UInt32 CreateVirtualDisk(
            ref VhdApi.VirtualStorageType virtualStorageType,
            String path,
            VhdApi.VirtualDiskAccessMasks virtualDiskAccessMask,
            IntPtr securityDescriptor,
            VhdApi.CreateVirtualDiskFlags flags,
            UInt32 providerSpecificFlags,
            ref VhdApi.CreateVirtualDiskParametersVersion1 parameters,
            IntPtr overlapped,
            out SaferFileHandle handle);

        /// <summary>
        /// Version2 overload of the same export; the layout the native side reads follows the
        /// struct's own Version value, not which managed overload was called.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "CreateVirtualDisk", CharSet = CharSet.Unicode)]
        public static extern UInt32 CreateVirtualDisk(
            ref VhdApi.VirtualStorageType virtualStorageType,
            String path,
            VhdApi.VirtualDiskAccessMasks virtualDiskAccessMask,
            IntPtr securityDescriptor,
            VhdApi.CreateVirtualDiskFlags flags,
            UInt32 providerSpecificFlags,
            ref VhdApi.CreateVirtualDiskParametersVersion2 parameters,
            IntPtr overlapped,
            out SaferFileHandle handle);

        /// <summary>
        /// item goes by reference as a 16-byte Guid naming the metadata entry to remove.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "DeleteVirtualDiskMetadata")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 DeleteVirtualDiskMetadata(
             SaferFileHandle virtualDiskHandle,
             ref Guid item);

        /// <summary>
        /// Has no overlapped parameter, so it always completes before returning.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "DetachVirtualDisk")]
        public static extern UInt32 DetachVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             VhdApi.DetachVirtualDiskFlags flags,
             UInt32 providerSpecificFlags);

        /// <summary>
        /// SizeParamIndex = 1 refers to numberOfItems, since the handle is index 0, so the
        /// marshaller sizes items from that count. numberOfItems is passed by reference, so the
        /// count the native side writes is visible after the call.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "EnumerateVirtualDiskMetadata")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 EnumerateVirtualDiskMetadata(
             SaferFileHandle virtualDiskHandle,
             ref UInt32 numberOfItems,
             [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)]
             Guid[] items);

        [DllImport("VirtDisk.dll", EntryPoint = "ExpandVirtualDisk")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        public static extern UInt32 ExpandVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             VhdApi.ExpandVirtualDiskFlags flags,
             ref VhdApi.ExpandVirtualDiskParameters parameters,
             IntPtr overlapped);

        /// <summary>
        /// storageDependencyInfoSize is the byte size of the struct passed by reference, for
        /// example Marshal.SizeOf of it. sizeUsed receives the number of bytes the native side
        /// filled.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "GetStorageDependencyInformation")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        public static extern UInt32 GetStorageDependencyInformation(
             SaferFileHandle virtualDiskHandle,
             VhdApi.GetStorageDependencyFlags flags,
             UInt32 storageDependencyInfoSize,
             ref VhdApi.StorageDependencyInfoVersion1 storageDependencyInfo,
             ref UInt32 sizeUsed);

        /// <summary>
        /// Same export returning the Version2 layout.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "GetStorageDependencyInformation")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        public static extern UInt32 GetStorageDependencyInformation(
             SaferFileHandle virtualDiskHandle,
             VhdApi.GetStorageDependencyFlags flags,
             UInt32 storageDependencyInfoSize,
             ref VhdApi.StorageDependencyInfoVersion2 storageDependencyInfo,
             ref UInt32 sizeUsed);

        /// <summary>
        /// virtualDiskInfoSize is in/out: pass the byte size of the struct. The native side chooses
        /// what to fill from the struct's Version member, so set that before the call; sizeUsed
        /// reports how many bytes were written.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "GetVirtualDiskInformation")]
        public static extern UInt32 GetVirtualDiskInformation(
             SaferFileHandle virtualDiskHandle,
             ref UInt32 virtualDiskInfoSize,
             ref VhdApi.GetVirtualDiskInfoVersionSize virtualDiskInfo,
             ref UInt32 sizeUsed);

        [DllImport("VirtDisk.dll", EntryPoint = "GetVirtualDiskInformation")]
        public static extern UInt32 GetVirtualDiskInformation(
             SaferFileHandle virtualDiskHandle,
             ref UInt32 virtualDiskInfoSize,
             ref VhdApi.GetVirtualDiskInfoIdentifier virtualDiskInfo,
             ref UInt32 sizeUsed);

        /// <summary>
        /// SizeParamIndex = 2 refers to metaDataSize (handle is 0, item is 1), so metaData is
        /// marshalled with that many bytes. metaDataSize is passed by reference and can be updated
        /// by the native side.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "GetVirtualDiskMetadata")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 GetVirtualDiskMetadata(
             SaferFileHandle virtualDiskHandle,
             ref Guid item,
             ref UInt32 metaDataSize,
             [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
             Byte[] metaData);

        /// <summary>
        /// The other methods take overlapped as an IntPtr. To poll progress, start the operation
        /// with the address of a pinned NativeOverlapped and pass the same structure here; it must
        /// stay pinned until the operation ends.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "GetVirtualDiskOperationProgress")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        public static extern UInt32 GetVirtualDiskOperationProgress(
             SaferFileHandle virtualDiskHandle,
             ref NativeOverlapped overlapped,
             ref VhdApi.VirtualDiskProgress progress);

        /// <summary>
        /// diskPathSizeInBytes counts bytes while the StringBuilder counts UTF-16 chars, so a
        /// builder with capacity 260 calls for 520. The size is passed by reference so the native
        /// side can write a value back.
        /// </summary>
        [DllImport("VirtDisk.dll", CharSet = CharSet.Unicode, EntryPoint = "GetVirtualDiskPhysicalPath")]
        public static extern UInt32 GetVirtualDiskPhysicalPath(
             SaferFileHandle virtualDiskHandle,
             ref UInt32 diskPathSizeInBytes,
             [MarshalAs(UnmanagedType.LPWStr)]
             StringBuilder diskPath);

        /// <summary>
        /// Version1 and Version2 overloads share this export, as with CreateVirtualDisk; an
        /// overlapped value of IntPtr.Zero makes the merge block until it is done.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "MergeVirtualDisk")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        public static extern UInt32 MergeVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             VhdApi.MergeVirtualDiskFlags flags,
             ref VhdApi.MergeVirtualDiskParametersVersion1 parameters,
             IntPtr overlapped);

        [DllImport("VirtDisk.dll", EntryPoint = "MergeVirtualDisk")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        public static extern UInt32 MergeVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             VhdApi.MergeVirtualDiskFlags flags,
             ref VhdApi.MergeVirtualDiskParametersVersion2 parameters,
             IntPtr overlapped);

        [DllImport("VirtDisk.dll", EntryPoint = "MirrorVirtualDisk")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 MirrorVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             VhdApi.MirrorVirtualDiskFlags flags,
             ref VhdApi.MirrorVirtualDiskParameters parameters,
             IntPtr overlapped);

        /// <summary>
        /// Opening yields the SaferFileHandle that the handle-taking methods here consume, and
        /// CharSet Unicode marshals path as UTF-16. As with the other versioned calls, the
        /// parameters struct type picks the overload.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "OpenVirtualDisk", CharSet = CharSet.Unicode)]
        public static extern UInt32 OpenVirtualDisk(
             ref VhdApi.VirtualStorageType virtualStorageType,
             String path,
             VhdApi.VirtualDiskAccessMasks virtualDiskAccessMask,
             VhdApi.OpenVirtualDiskFlags flags,
             ref VhdApi.OpenVirtualDiskParametersVersion1 parameters,
             out SaferFileHandle handle);

        [DllImport("VirtDisk.dll", EntryPoint = "OpenVirtualDisk", CharSet = CharSet.Unicode)]
        public static extern UInt32 OpenVirtualDisk(
             ref VhdApi.VirtualStorageType virtualStorageType,
             String path,
             VhdApi.VirtualDiskAccessMasks virtualDiskAccessMask,
             VhdApi.OpenVirtualDiskFlags flags,
             ref VhdApi.OpenVirtualDiskParametersVersion2 parameters,
             out SaferFileHandle handle);

        [DllImport("VirtDisk.dll", EntryPoint = "ResizeVirtualDisk")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 ResizeVirtualDisk(
             SaferFileHandle virtualDiskHandle,
             VhdApi.ResizeVirtualDiskFlags flags,
             ref VhdApi.ResizeVirtualDiskParameters parameters,
             IntPtr overlapped);

        /// <summary>
        /// metaDataSize is passed by value here and gives the number of bytes of metaData the
        /// native side reads.
        /// </summary>
        [DllImport("VirtDisk.dll", EntryPoint = "SetVirtualDiskMetadata")]
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "P/Invoke for future use in VirtualHardDisk.")]
        [SuppressMessage("Microsoft.Interoperability", "CA1400:PInvokeEntryPointsShouldExist", Justification = "It's available starting from Windows 8.")]
        public static extern UInt32 SetVirtualDiskMetadata(
             SaferFileHandle virtualDiskHandle,
             ref Guid item,
             UInt32 metaDataSize,
             [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)]
             Byte[] metaData);

        #endregion
    }
}
