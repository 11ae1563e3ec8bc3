using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32.SafeHandles;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.WindowsServices;
using Replay.Common.Implementation.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// The operating system calls of the library. Failures throw
    /// <see cref="Win32ApiFailedException"/>. Volume names are GUID paths (\\?\Volume{...}\),
    /// disk names device paths (\\.\PhysicalDrive0).
    /// </summary>
    public interface IWin32
    {
        /// <summary>A second handle to the same object, owned by the SafeHandle that createHandle makes.</summary>
        T DuplicateHandle<T>(SafeHandle handle, Func<IntPtr, T> createHandle) where T : SafeHandle;

        IEnumerable<string> EnumVolumes();

        VolumeGeneralInfo GetVolumeGeneralInformation(string volumeName);

        DriveType GetVolumeType(string volumeName);

        bool IsVolumeReadOnly(string volumeName);

        bool IsVolumeHidden(string volumeName);

        string GetVolumeDeviceName(string volumeName);

        /// <summary>The first mount point of the volume, an empty string when it has none.</summary>
        string GetVolumeMountPoint(VolumeName volumeName);

        IEnumerable<string> GetVolumeMountPoints(VolumeName volumeName);

        void SetVolumeMountPoint(string volumeName, string mountPoint);

        void DeleteVolumeMountPoint(string mountPoint);

        /// <summary>The volume holding a path (mount point, directory or file).</summary>
        VolumeName GetVolumeNameForVolumeMountPoint(string path);

        VolumeName GetVolumeNameForVolumeDeviceName(string deviceName);

        IFileHandle OpenVolume(VolumeName volumeName);

        /// <summary>
        /// Opens a file, disk or volume for raw reading, for overlapped I/O; with handleIsAsync the
        /// handle is also unbuffered (FILE_FLAG_NO_BUFFERING), so reads must be whole sectors.
        /// </summary>
        INativeIOReader OpenFileForRead(string fileName, bool handleIsAsync);

        /// <summary>
        /// Opens an existing file, disk or volume for raw writing, for overlapped I/O; with
        /// handleIsAsync the handle is also unbuffered, so writes must be whole sectors.
        /// </summary>
        INativeIOWriter OpenFileForWrite(string fileName, bool handleIsAsync);

        /// <summary>Creates (or replaces) a file and opens it like OpenFileForWrite.</summary>
        INativeIOWriter CreateFileForWrite(string fileName, bool handleIsAsync);

        /// <summary>
        /// Opens a file for synchronous reading and writing (shareMode: FILE_SHARE_* bits).
        /// </summary>
        SafeFileHandle CreateOrOpenFileForReadWrite(string fileName, uint shareMode, CreationDisposition creationDisposition);

        /// <summary>
        /// Calls <paramref name="action"/> with each entry of a directory (its "." and ".." too);
        /// the path has no trailing backslash.
        /// </summary>
        void FindFiles(string directoryPath, Action<Win32FindData> action);

        IFileHandle OpenVolumeReadOnly(VolumeName volumeName);

        NtfsVolumeDataBuffer GetNtfsVolumeData(IFileHandle volumeHandle);

        void AllowExtendedVolumeIO(IFileHandle volumeHandle);

        /// <summary>The clusters in use on the volume, one bit per cluster.</summary>
        IBitmap GetVolumeBitmap(IFileHandle volumeHandle);

        /// <summary>The size in bytes of the partition (or disk) the handle is open on.</summary>
        ulong GetPartitionSize(IFileHandle handle);

        IVolumeDiskExtents GetVolumeDiskExtents(string volumeName);

        IVolumePhysicalOffsets GetVolumePhysicalOffsets(string volumeName, VolumeLogicalOffset logicalOffset);

        /// <summary>The volume offset of a disk offset, null when the volume does not hold it.</summary>
        VolumeLogicalOffset GetVolumeLogicalOffsets(string volumeName, VolumePhysicalOffset physicalOffset);

        DiskGeometryInfo GetDiskGeometryInformation(string diskName);

        DiskAttributes GetDiskAttributes(string diskName);

        /// <summary>The disk's partition table; null when the disk has none.</summary>
        DiskLayoutInfo GetDiskLayoutInformationEx(string diskName);

        StorageBusType GetDeviceControllerBusType(string diskName);

        NativeTypes.FileAttributes GetFileAttributes(string path);

        string GetFinalPathName(string path);

        void DeleteFile(string path);

        /// <summary>Copies a file (CopyFile); with failIfExists an existing destination is an error.</summary>
        void CopyFile(string existingFileName, string newFileName, bool failIfExists);

        /// <summary>
        /// The UNC path (\\server\share\...) of a path on a mapped network drive; null when the
        /// path is on no mapped drive.
        /// </summary>
        string GetUncPathForMappedDrive(string path);

        Version GetVersionInfo(string filePath);

        ulong GetTotalPhysicalMemory();

        /// <summary>The running operating system (RtlGetVersion).</summary>
        OSVersionInfo GetVersionEx();

        /// <summary>The machine's physical processors with their cores (GetLogicalProcessorInformation).</summary>
        IList<Processor> GetProcessors();

        /// <summary>The executable of a service, null when no service has that name.</summary>
        string GetServicePathByName(string serviceName);

        ServiceControllerStatus GetServiceStatusByName(string serviceName);

        /// <summary>
        /// Reports <paramref name="serviceStatus"/> to the service control manager for the service
        /// whose status handle is <paramref name="serviceHandle"/>.
        /// </summary>
        void SetServiceStatus(IntPtr serviceHandle, ServiceStatus serviceStatus);

        DomainControllerInfo DsGetDcName(string domainName);

        /// <summary>The firmware the machine booted with.</summary>
        BiosType GetBiosType();

        /// <summary>The machine's network adapters (loopback left out) with their state and addresses.</summary>
        IEnumerable<NetworkAdapter> GetNetworkAdapters();

        /// <summary>The browse list's servers of the given types in a domain (null: the primary one), null when it cannot be had (NetServerEnum).</summary>
        ServerInfo[] GetServerInfo(string domain, ServerType type);

        /// <summary>The SV_TYPE_* flags of one server, None when it does not answer (NetServerGetInfo).</summary>
        ServerType GetServerType(string serverName);

        /// <summary>The devices of the machine's ARP table by address (GetIpNetTable).</summary>
        Dictionary<System.Net.IPAddress, DeviceInfo> GetAllDevicesOnLAN();

        void ChangeWindowsServiceStartType(string serviceName, WindowsServiceStartType startType);
    }
}
