/*
 * Wraps Windows system calls behind IWin32: volumes and mount points, device handles and I/O
 * controls, disk layouts, files, services, processors, memory, the OS version and network
 * information. Most device queries go through OpenDevice, then DeviceIoControl or IoControl, then
 * WaitOverlapped, which starts one overlapped request and blocks until it ends, so handles from
 * OpenDevice default to overlapped mode. Raw IOCTL replies are parsed at fixed byte offsets with
 * BitConverter rather than as marshalled structures. Failures become Win32ApiFailedException
 * through Failure, which reads the thread's last Win32 error and so must run before any other call
 * that could overwrite it. The class keeps no state beyond constants, and its static Read, Write,
 * Transfer, SetFileSize and GetExtents helpers serve other classes of the assembly over the same
 * overlapped path.
 */
namespace Replay.Common.Implementation.Win32Api
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32;
    using Microsoft.Win32.SafeHandles;
    using Miverex.Common.Implementation.Win32Api.NativeTypes;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Containers.Contracts.Collections;
    using Replay.Common.Containers.Implementation.Collections;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Network;
    using Replay.Common.Contracts.Metadata.System;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Storage.Win32Api;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;
    using Replay.Common.Contracts.WindowsServices;
    using Replay.Common.Implementation.Win32Api.NativeTypes;
    using Replay.Localization.Base.Contracts;
    using FileAccess = Replay.Common.Implementation.Win32Api.NativeTypes.FileAccess;
    using FileAttributes = Replay.Common.Contracts.Win32Api.NativeTypes.FileAttributes;
    using FileShare = Replay.Common.Implementation.Win32Api.NativeTypes.FileShare;

    /// <summary>
    /// The operating system calls the library makes, over kernel32, advapi32, netapi32 and
    /// version information. Failed calls throw <see cref="Win32ApiFailedException"/> with the
    /// Win32 error code. Volume names are GUID paths with a trailing backslash
    /// (\\?\Volume{...}\); disks are device paths (\\.\PhysicalDrive0).
    /// </summary>
    public class Win32 : IWin32
    {
        /// <summary>
        /// These are Win32 error codes and native constants compared against or passed to the APIs
        /// below. The sizes 24, 16, 144 and 48 are byte strides used to walk raw IOCTL replies and
        /// must match the native layouts.
        /// </summary>
        private const int ErrorInsufficientBuffer = 122;
        private const int ErrorInvalidFunction = 1;
        private const int RelationProcessorCore = 0;
        private const int RelationProcessorPackage = 3;
        private const string CentralProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\";
        private const int ErrorIoPending = 997;
        private const int ErrorFileNotFound = 2;
        private const int ErrorNoMoreFiles = 18;
        private const int ErrorNotFound = 1168;
        private const int ErrorServiceDoesNotExist = 1060;
        private const uint DuplicateSameAccess = 2;
        private const uint ServiceQueryConfig = 0x1;
        private const uint ServiceQueryStatus = 0x4;
        private const uint InvalidFileAttributes = 0xFFFFFFFF;
        private const ulong GptAttributeReadOnly = 0x1000000000000000;
        private const ulong GptAttributeHidden = 0x4000000000000000;
        /// <summary>
        /// Character capacity of the StringBuilder and char buffers used for names and paths. Only
        /// GetVolumeMountPoints and GetFinalPathName retry with a larger buffer; the other callers
        /// report failure instead.
        /// </summary>
        private const int MaxPath = 1024;
        private const int DiskExtentSize = 24;
        private const int VolumePhysicalOffsetSize = 16;
        private const int ErrorHandleEof = 38;
        private const int PartitionInformationExSize = 144;
        private const int DriveLayoutHeaderSize = 48;
        private const uint FileReadAttributes = 0x80;

        #region Static helpers

        /// <summary>
        /// The structure's marshalled bytes, as a DeviceIoControl input buffer takes them.
        /// </summary>
        public static byte[] Serialize<T>(T structure) where T : struct
        {
            // Marshal.SizeOf gives the native size, which can differ from the managed size when
            // the structure has marshalled strings or arrays.
            int size = Marshal.SizeOf(typeof(T));
            var bytes = new byte[size];
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, buffer, false);
                Marshal.Copy(buffer, bytes, 0, size);
                // DestroyStructure frees any native memory that StructureToPtr allocated for
                // reference fields. The bytes are copied out before that, so they hold what was
                // marshalled.
                Marshal.DestroyStructure(buffer, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return bytes;
        }

        /// <summary>
        /// A domain controller of the domain; empty names mean this computer and its own domain.
        /// </summary>
        public static DomainControllerInfo GetDomainInfo(string computerName, string domainName)
        {
            // DS_DIRECTORY_SERVICE_REQUIRED limits the answer to controllers that run a directory
            // service. GetDomainController turns empty names into null.
            return GetDomainController(computerName, domainName, DsGetDcNameFlags.DS_DIRECTORY_SERVICE_REQUIRED);
        }

        #endregion

        #region Handles and processes

        public T DuplicateHandle<T>(SafeHandle handle, Func<IntPtr, T> createHandle) where T : SafeHandle
        {
            // GetCurrentProcess returns a pseudo-handle that needs no closing, and it serves as
            // both source and target process. DUPLICATE_SAME_ACCESS makes the desired-access
            // argument of 0 irrelevant.
            IntPtr currentProcess = NativeMethods.GetCurrentProcess();
            IntPtr duplicate;
            if (!NativeMethods.DuplicateHandle(currentProcess, handle, currentProcess, out duplicate, 0, false, DuplicateSameAccess))
            {
                throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
            }

            // createHandle wraps the new raw handle, and the returned SafeHandle decides when it
            // is closed.
            return createHandle(duplicate);
        }

        #endregion

        #region Volumes

        public IEnumerable<string> EnumVolumes()
        {
            var volumes = new List<string>();
            var name = new StringBuilder(MaxPath);
            // FindFirstVolume writes the first volume GUID path into name. It signals failure with
            // INVALID_HANDLE_VALUE (-1), not zero.
            IntPtr find = NativeMethods.FindFirstVolume(name, (uint)name.Capacity);
            if (find == new IntPtr(-1))
            {
                throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
            }

            try
            {
                // This is a do-while because the first name is already in the buffer. Each
                // FindNextVolume call overwrites the buffer with the next name.
                do
                {
                    volumes.Add(name.ToString());
                }
                while (NativeMethods.FindNextVolume(find, name, (uint)name.Capacity));

                // FindNextVolume returns false both at the normal end and on an error. Only
                // ERROR_NO_MORE_FILES means every volume was listed, and it is read right after
                // the loop so no other call can change it.
                if (Marshal.GetLastWin32Error() != ErrorNoMoreFiles)
                {
                    throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
                }
            }
            finally
            {
                // The search handle is closed even when the error check above throws.
                NativeMethods.FindVolumeClose(find);
            }

            return volumes;
        }

        public VolumeGeneralInfo GetVolumeGeneralInformation(string volumeName)
        {
            var label = new StringBuilder(MaxPath);
            var fileSystemName = new StringBuilder(MaxPath);
            uint serialNumber, maximumComponentLength, fileSystemFlags;
            // GetVolumeInformation needs a root path, so a missing trailing backslash is added.
            // The serial number and the maximum component length are read but not returned.
            if (!NativeMethods.GetVolumeInformation(WithTrailingBackslash(volumeName), label, label.Capacity,
                out serialNumber, out maximumComponentLength, out fileSystemFlags, fileSystemName, fileSystemName.Capacity))
            {
                throw Failure(Win32ApiLocalization.GetVolumeDeviceNameFailedd, volumeName);
            }

            return new VolumeGeneralInfo
            {
                Label = label.ToString(),
                FileSystemName = fileSystemName.ToString(),
                FileSystemFlags = (FileSystemFlags)fileSystemFlags
            };
        }

        public DriveType GetVolumeType(string volumeName)
        {
            // The GetDriveType code is cast directly, so DriveType's values must equal the native
            // DRIVE_* codes.
            return (DriveType)NativeMethods.GetDriveType(WithTrailingBackslash(volumeName));
        }

        public bool IsVolumeReadOnly(string volumeName)
        {
            // Bit 60 (0x1000000000000000) of the volume's GPT attributes marks it read-only;
            // GetGptAttributes opens the volume and queries it.
            return (GetGptAttributes(volumeName) & GptAttributeReadOnly) != 0;
        }

        public bool IsVolumeHidden(string volumeName)
        {
            // Bit 62 (0x4000000000000000) of the same attribute mask marks the volume hidden.
            return (GetGptAttributes(volumeName) & GptAttributeHidden) != 0;
        }

        /// <summary>
        /// The kernel device of the volume in a form CreateFile opens:
        /// \\?\GLOBALROOT\Device\HarddiskVolume1.
        /// </summary>
        public string GetVolumeDeviceName(string volumeName)
        {
            // QueryDosDevice yields \Device\HarddiskVolumeN, and the \\?\GLOBALROOT prefix turns
            // that into a path CreateFile accepts.
            return @"\\?\GLOBALROOT" + QueryDosDevice(volumeName);
        }

        /// <summary>
        /// The first path the volume is mounted at, an empty string when it has none.
        /// </summary>
        public string GetVolumeMountPoint(VolumeName volumeName)
        {
            // A volume without any mount point gives an empty sequence, which is why the
            // empty-string fallback is needed.
            return GetVolumeMountPoints(volumeName).FirstOrDefault() ?? string.Empty;
        }

        public IEnumerable<string> GetVolumeMountPoints(VolumeName volumeName)
        {
            // GetVolumePathNamesForVolumeName needs the GUID path with its trailing backslash.
            string name = WithTrailingBackslash(volumeName.GuidName);
            var buffer = new char[MaxPath];
            uint length;
            // The first try uses MaxPath characters. When it fails, length holds the number of
            // characters needed.
            if (!NativeMethods.GetVolumePathNamesForVolumeName(name, buffer, (uint)buffer.Length, out length))
            {
                // Only ERROR_MORE_DATA is retried, and only once, with a buffer of exactly the
                // reported length. Any other error throws.
                if (Marshal.GetLastWin32Error() != ErrorMoreData)
                {
                    throw Failure(Win32ApiLocalization.UnableToGetVolPathNamesForVol, name);
                }

                buffer = new char[length];
                if (!NativeMethods.GetVolumePathNamesForVolumeName(name, buffer, (uint)buffer.Length, out length))
                {
                    throw Failure(Win32ApiLocalization.UnableToGetVolPathNamesForVol, name);
                }
            }

            // The reply is a list of NUL-terminated paths ended by an extra NUL, such as C:\ NUL
            // D:\mnt\ NUL NUL. Splitting on NUL and dropping empty entries yields C:\ and D:\mnt\,
            // and a volume with no mount points yields none.
            return new string(buffer, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void SetVolumeMountPoint(string volumeName, string mountPoint)
        {
            // SetVolumeMountPoint takes the mount point first and the volume second, and both must
            // end in a backslash.
            if (!NativeMethods.SetVolumeMountPoint(WithTrailingBackslash(mountPoint), WithTrailingBackslash(volumeName)))
            {
                throw Failure(Win32ApiLocalization.UnableToGetVolPathForThis, mountPoint);
            }
        }

        public void DeleteVolumeMountPoint(string mountPoint)
        {
            // DeleteVolumeMountPoint also needs the trailing backslash, so WithTrailingBackslash
            // adds it when missing.
            if (!NativeMethods.DeleteVolumeMountPoint(WithTrailingBackslash(mountPoint)))
            {
                throw Failure(Win32ApiLocalization.UnableToGetVolPathForThis, mountPoint);
            }
        }

        /// <summary>
        /// The volume holding the path (a mount point, a directory or a file), named by its GUID
        /// path and shown by its mount point.
        /// </summary>
        public VolumeName GetVolumeNameForVolumeMountPoint(string path)
        {
            var mountPoint = new StringBuilder(MaxPath);
            // GetVolumePathName maps any path on a volume to the root of its mount point; for
            // example, C:\data\file.txt gives C:\.
            if (!NativeMethods.GetVolumePathName(path, mountPoint, (uint)mountPoint.Capacity))
            {
                throw Failure(Win32ApiLocalization.UnableToGetVolPathForThis, path);
            }

            var volumeName = new StringBuilder(MaxPath);
            // The mount point, with a backslash ensured, is turned into the volume's GUID path,
            // \\?\Volume{...}\.
            if (!NativeMethods.GetVolumeNameForVolumeMountPoint(WithTrailingBackslash(mountPoint.ToString()), volumeName, (uint)volumeName.Capacity))
            {
                throw Failure(Win32ApiLocalization.UnableToGetVolumeNameForThis);
            }

            return new VolumeName(volumeName.ToString(), mountPoint.ToString());
        }

        /// <summary>
        /// The volume whose kernel device is deviceName (\Device\HarddiskVolume3).
        /// </summary>
        public VolumeName GetVolumeNameForVolumeDeviceName(string deviceName)
        {
            // This is a linear scan in which every volume costs one QueryDosDevice call. The first
            // case-insensitive match wins, and a volume whose QueryDosDevice fails aborts the
            // whole search with an exception.
            foreach (string volume in EnumVolumes())
            {
                if (string.Equals(QueryDosDevice(volume), deviceName, StringComparison.OrdinalIgnoreCase))
                {
                    return new VolumeName(volume);
                }
            }

            // When nothing matches, the exception carries ERROR_NOT_FOUND (1168) rather than the
            // last Win32 error, because no call failed.
            throw new Win32ApiFailedException(
                SafeFormatter.Format(Win32ApiLocalization.Culture, Win32ApiLocalization.UnableToObtainVolNameForDev, deviceName),
                ErrorNotFound);
        }

        /// <summary>
        /// Opens the volume device for reading and writing, for overlapped I/O.
        /// </summary>
        public IFileHandle OpenVolume(VolumeName volumeName)
        {
            // OpenDevice strips the GUID name's trailing backslash and applies its defaults:
            // overlapped mode, open-existing, and read and write sharing.
            return OpenDevice(volumeName.GuidName, FileAccess.GenericRead | FileAccess.GenericWrite);
        }

        public IFileHandle OpenVolumeReadOnly(VolumeName volumeName)
        {
            return OpenDevice(volumeName.GuidName, FileAccess.GenericRead);
        }

        /// <summary>
        /// Opens for overlapped reading; handleIsAsync adds FILE_FLAG_NO_BUFFERING. Volume names
        /// lose their trailing backslash so that the device, not its root directory, is opened.
        /// </summary>
        public INativeIOReader OpenFileForRead(string fileName, bool handleIsAsync)
        {
            // FILE_FLAG_NO_BUFFERING makes the system demand sector-aligned file offsets, lengths
            // and buffer addresses for each transfer on the handle.
            FileAttributes flags = FileAttributes.FileFlagOverlapped | (handleIsAsync ? FileAttributes.FileFlagNoBuffering : 0);
            return new NativeIOReader(OpenDevice(fileName, FileAccess.GenericRead, flags));
        }

        /// <summary>
        /// Opens an existing file or device for overlapped writing; handleIsAsync adds
        /// FILE_FLAG_NO_BUFFERING.
        /// </summary>
        public INativeIOWriter OpenFileForWrite(string fileName, bool handleIsAsync)
        {
            FileAttributes flags = FileAttributes.FileFlagOverlapped | (handleIsAsync ? FileAttributes.FileFlagNoBuffering : 0);
            return new NativeIOWriter(OpenDevice(fileName, FileAccess.GenericRead | FileAccess.GenericWrite, flags));
        }

        public INativeIOWriter CreateFileForWrite(string fileName, bool handleIsAsync)
        {
            FileAttributes flags = FileAttributes.FileFlagOverlapped | (handleIsAsync ? FileAttributes.FileFlagNoBuffering : 0);
            // CREATE_ALWAYS creates the file, or truncates an existing file to zero length before
            // writing.
            return new NativeIOWriter(OpenDevice(fileName, FileAccess.GenericRead | FileAccess.GenericWrite, flags, CreationDisposition.CreateAlways));
        }

        public SafeFileHandle CreateOrOpenFileForReadWrite(string fileName, uint shareMode, CreationDisposition creationDisposition)
        {
            // Unlike OpenDevice, this handle is synchronous because no overlapped flag is set. The
            // caller picks the share mode and disposition, and the name is passed on without
            // trimming a trailing backslash.
            SafeFileHandle handle = NativeMethods.CreateFileForStream(fileName, FileAccess.GenericRead | FileAccess.GenericWrite, (FileShare)shareMode,
                IntPtr.Zero, creationDisposition, FileAttributes.Normal, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                // The exception is built before Dispose because Failure reads the last Win32
                // error, which closing the handle could overwrite.
                var failure = Failure(Win32ApiLocalization.FailedToOpenFile, fileName);
                handle.Dispose();
                throw failure;
            }

            return handle;
        }

        /// <summary>
        /// FindFirstFile/FindNextFile over "&lt;directory&gt;\*"; an empty directory (no match)
        /// calls nothing.
        /// </summary>
        public void FindFiles(string directoryPath, Action<Win32FindData> action)
        {
            // For a non-root directory the search also yields the . and .. entries, and action
            // receives them like any other entry.
            string pattern = directoryPath + @"\*";
            Win32FindData findData;
            IntPtr find = NativeMethods.FindFirstFile(pattern, out findData);
            // FindFirstFile signals failure with INVALID_HANDLE_VALUE (-1), not zero.
            if (find == new IntPtr(-1))
            {
                int error = Marshal.GetLastWin32Error();
                // ERROR_FILE_NOT_FOUND only means nothing matched, so it returns quietly. Any
                // other error, such as a missing directory, throws with that error code.
                if (error == ErrorFileNotFound)
                {
                    return;
                }

                throw Failure(error, Win32ApiLocalization.FailedToOpenFile, pattern);
            }

            try
            {
                // The first entry already sits in findData. Because Win32FindData is a struct
                // passed by value, action gets its own copy of each entry before FindNextFile
                // overwrites the variable.
                do
                {
                    action(findData);
                }
                while (NativeMethods.FindNextFile(find, out findData));

                // The error is read right after the final FindNextFile, before anything can change
                // it. Only ERROR_NO_MORE_FILES counts as the normal end.
                int error = Marshal.GetLastWin32Error();
                if (error != ErrorNoMoreFiles)
                {
                    throw Failure(error, Win32ApiLocalization.FailedToOpenFile, pattern);
                }
            }
            finally
            {
                // The search handle is closed on every path, including when action throws.
                NativeMethods.FindClose(find);
            }
        }

        public NtfsVolumeDataBuffer GetNtfsVolumeData(IFileHandle volumeHandle)
        {
            // The output buffer is exactly the managed size of NtfsVolumeDataBuffer.
            // DeviceIoControl throws on any error, so only a successful reply reaches the parsing
            // below.
            byte[] output = DeviceIoControl(volumeHandle.SafeFileHandle, volumeHandle.Name, IOControlCode.FsctlGetNtfsVolumeData, null,
                Marshal.SizeOf(typeof(NtfsVolumeDataBuffer)));
            // The array is pinned so that PtrToStructure reads it through an address that cannot
            // move during the copy.
            var pinned = GCHandle.Alloc(output, GCHandleType.Pinned);
            try
            {
                return (NtfsVolumeDataBuffer)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(NtfsVolumeDataBuffer));
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// Lets reads and writes through the handle reach the sectors past the file system's end.
        /// </summary>
        public void AllowExtendedVolumeIO(IFileHandle volumeHandle)
        {
            // FSCTL_ALLOW_EXTENDED_DASD_IO takes no buffers, so input is null and the output size
            // is 0. The setting applies to this handle, so later reads and writes must use the
            // same handle.
            DeviceIoControl(volumeHandle.SafeFileHandle, volumeHandle.Name, IOControlCode.FsctlAllowExtendedDasdIo, null, 0);
        }

        /// <summary>
        /// FSCTL_GET_VOLUME_BITMAP from cluster 0 on. VOLUME_BITMAP_BUFFER: StartingLcn (rounded
        /// down to a byte), BitmapSize (clusters from StartingLcn), then the bits, lowest cluster in
        /// the lowest bit; ERROR_MORE_DATA asks for the next call.
        /// </summary>
        public IBitmap GetVolumeBitmap(IFileHandle volumeHandle)
        {
            // The bitmap is created on the first reply and sized from it; later replies only add
            // ranges of set clusters.
            SparseBitmap bitmap = null;
            long startingLcn = 0;
            // The buffer is a 16-byte header plus 64 KiB of bits, so one reply covers up to 524288
            // clusters.
            var output = new byte[16 + 64 * 1024];
            while (true)
            {
                uint returned;
                // The input is STARTING_LCN_INPUT_BUFFER, one 64-bit cluster number. Each pass
                // resumes where the previous reply's bits ended.
                int error = IoControl(volumeHandle.SafeFileHandle, IOControlCode.FsctlGetVolumeBitmap, BitConverter.GetBytes(startingLcn), output, out returned);
                // ERROR_MORE_DATA arrives whenever the volume has more clusters than fit in the
                // buffer. That reply is still valid and is parsed like a final one.
                if (error != 0 && error != ErrorMoreData)
                {
                    throw Failure(error, Win32ApiLocalization.IOCTLFsctlgetVolumeBitmapFailed, volumeHandle.Name);
                }

                long start = BitConverter.ToInt64(output, 0);
                long size = BitConverter.ToInt64(output, 8);
                if (bitmap == null)
                {
                    // On the first call start is 0, so start + size is the volume's cluster count.
                    // For example, StartingLcn 0 and BitmapSize 1000000 give a 1000000-bit bitmap.
                    bitmap = new SparseBitmap((ulong)(start + size));
                }

                // The usable bit count is capped by BitmapSize and by the bytes actually returned
                // after the header. For example, returned 16 + 65536 with size 1000000 gives
                // 524288.
                long bits = Math.Min(size, ((long)returned - 16) * 8);
                // runStart is the first bit of the run of used clusters being collected, or -1
                // when no run is open.
                long runStart = -1;
                // The loop runs through bits inclusive. That extra step always reads as clear, so
                // a run that reaches the last bit is still closed and recorded.
                for (long bit = 0; bit <= bits; bit++)
                {
                    // Whole bytes that continue the current state are passed over at once.
                    if (bit % 8 == 0 && bit + 8 <= bits && output[16 + bit / 8] == (runStart < 0 ? 0x00 : 0xFF))
                    {
                        // The skip happens only at a byte boundary when the whole byte is in
                        // range. Outside a run a 0x00 byte changes nothing, and inside a run a
                        // 0xFF byte changes nothing. bit += 7 plus the loop's ++ moves to the next
                        // byte, for example from 16 to 24.
                        bit += 7;
                        continue;
                    }

                    // Bit n sits in bit n % 8 of byte n / 8 after the 16-byte header. For example,
                    // bit 10 is bit 2 of output[17].
                    bool set = bit < bits && (output[16 + bit / 8] & (1 << (int)(bit % 8))) != 0;
                    if (set && runStart < 0)
                    {
                        runStart = bit;
                    }
                    else if (!set && runStart >= 0)
                    {
                        // The run [runStart, bit) is marked used, offset by start because bit
                        // numbers count from this reply's first cluster. For example, bits 3 to 6
                        // set with start 1024 mark 4 clusters from 1027.
                        bitmap.SetRange((ulong)(start + runStart), (ulong)(bit - runStart), true);
                        runStart = -1;
                    }
                }

                // Success means this reply reached the end of the volume. The bits == 0 check
                // stops the loop if a reply carries no bits, which would otherwise repeat the same
                // request forever.
                if (error == 0 || bits == 0)
                {
                    return bitmap;
                }

                // The next request starts at the first cluster this reply did not cover.
                startingLcn = start + bits;
            }
        }

        /// <summary>
        /// IOCTL_DISK_GET_LENGTH_INFO: GET_LENGTH_INFORMATION holds the length at offset 0.
        /// </summary>
        public ulong GetPartitionSize(IFileHandle handle)
        {
            // The 8-byte buffer fits GET_LENGTH_INFORMATION exactly; the value is a length in
            // bytes.
            byte[] output = DeviceIoControl(handle.SafeFileHandle, handle.Name, IOControlCode.IoctlDiskGetLengthInfo, null, 8);
            return BitConverter.ToUInt64(output, 0);
        }

        /// <summary>
        /// The volume's disk runs (VOLUME_DISK_EXTENTS: a count, then 24-byte DISK_EXTENTs from
        /// offset 8).
        /// </summary>
        public IVolumeDiskExtents GetVolumeDiskExtents(string volumeName)
        {
            // The buffer holds as many extents as VolumeDiskExtentsConstants allows. If a volume
            // has more, the request fails with ERROR_MORE_DATA, which DeviceIoControl turns into
            // an exception.
            byte[] output = VolumeIoControl(volumeName, IOControlCode.IoctlVolumeGetVolumeDiskExtents, null,
                8 + DiskExtentSize * VolumeDiskExtentsConstants.MaxNumberOfExtents);
            // NumberOfDiskExtents is a DWORD padded to 8 bytes, which is why the entries begin at
            // offset 8.
            int count = BitConverter.ToInt32(output, 0);
            var extents = new List<IDiskExtent>(count);
            for (int i = 0; i < count; i++)
            {
                // Entry i starts at 8 + 24i, so entry 0 is at 8 and entry 2 at 56. DiskNumber is
                // at +0 followed by padding, StartingOffset is at +8 and ExtentLength is at +16.
                int offset = 8 + i * DiskExtentSize;
                extents.Add(new DiskExtent
                {
                    DiskNumber = BitConverter.ToUInt32(output, offset),
                    StartingOffset = BitConverter.ToUInt64(output, offset + 8),
                    ExtentLength = BitConverter.ToUInt64(output, offset + 16)
                });
            }

            return new VolumeDiskExtents(extents);
        }

        /// <summary>
        /// Where a volume offset lies on the disks (VOLUME_PHYSICAL_OFFSETS: a count, then 16-byte
        /// entries of disk number and offset from byte 8).
        /// </summary>
        public IVolumePhysicalOffsets GetVolumePhysicalOffsets(string volumeName, VolumeLogicalOffset logicalOffset)
        {
            // The input is VOLUME_LOGICAL_OFFSET, one 64-bit byte offset into the volume. Output
            // room is bounded by VolumePhysicalOffsetsConstants, and a reply that does not fit
            // throws.
            byte[] output = VolumeIoControl(volumeName, IOControlCode.IoctlVolumeLogicalToPhysical,
                BitConverter.GetBytes(logicalOffset.LogicalOffset),
                8 + VolumePhysicalOffsetSize * VolumePhysicalOffsetsConstants.MaxNumberOfPhysicalOffsets);
            int count = BitConverter.ToInt32(output, 0);
            var offsets = new List<VolumePhysicalOffset>(count);
            for (int i = 0; i < count; i++)
            {
                // Entry i starts at 8 + 16i: DiskNumber at +0 padded to 8 bytes, and the disk byte
                // offset at +8.
                int offset = 8 + i * VolumePhysicalOffsetSize;
                offsets.Add(new VolumePhysicalOffset
                {
                    DiskNumber = BitConverter.ToUInt32(output, offset),
                    Offset = BitConverter.ToUInt64(output, offset + 8)
                });
            }

            return new VolumePhysicalOffsets(offsets);
        }

        /// <summary>
        /// The volume offset of a disk offset, null when the disk offset is not in the volume.
        /// </summary>
        public VolumeLogicalOffset GetVolumeLogicalOffsets(string volumeName, VolumePhysicalOffset physicalOffset)
        {
            // VOLUME_PHYSICAL_OFFSET puts DiskNumber in the first 4 bytes, leaves 4 bytes of
            // padding at zero, and puts Offset at byte 8.
            var input = new byte[VolumePhysicalOffsetSize];
            BitConverter.GetBytes(physicalOffset.DiskNumber).CopyTo(input, 0);
            BitConverter.GetBytes(physicalOffset.Offset).CopyTo(input, 8);
            try
            {
                byte[] output = VolumeIoControl(volumeName, IOControlCode.IoctlVolumePhysicalToLogical, input, 8);
                return new VolumeLogicalOffset { LogicalOffset = BitConverter.ToUInt64(output, 0) };
            }
            catch (Win32ApiFailedException)
            {
                // Any Win32ApiFailedException yields null, including failures to open the volume
                // or failed requests, not only offsets outside the volume.
                return null;
            }
        }

        #endregion

        #region Disks

        /// <summary>
        /// DISK_GEOMETRY_EX: Cylinders, MediaType, TracksPerCylinder, SectorsPerTrack,
        /// BytesPerSector at 0, 8, 12, 16, 20, then DiskSize at 24.
        /// </summary>
        public DiskGeometryInfo GetDiskGeometryInformation(string diskName)
        {
            // 256 bytes is more than the 32-byte fixed part of DISK_GEOMETRY_EX. The partition and
            // detection data that follow DiskSize are not read.
            byte[] output = DiskIoControl(diskName, IOControlCode.IoctlDiskGetDriveGeometryEx, 256);
            return new DiskGeometryInfo
            {
                Cylinders = BitConverter.ToInt64(output, 0),
                MediaType = (MediaType)BitConverter.ToInt32(output, 8),
                TracksPerCylinder = BitConverter.ToUInt32(output, 12),
                SectorsPerTrack = BitConverter.ToUInt32(output, 16),
                BytesPerSector = BitConverter.ToUInt32(output, 20),
                Capacity = BitConverter.ToUInt64(output, 24)
            };
        }

        /// <summary>
        /// GET_DISK_ATTRIBUTES: Version, Reserved1, then the attributes at offset 8.
        /// </summary>
        public DiskAttributes GetDiskAttributes(string diskName)
        {
            byte[] output = DiskIoControl(diskName, IOControlCode.IoctlDiskGetAttributes, 16);
            // Only the 64-bit Attributes field is read, and its bits are interpreted through the
            // DiskAttributes enum.
            return (DiskAttributes)BitConverter.ToUInt64(output, 8);
        }

        /// <summary>
        /// IOCTL_DISK_GET_DRIVE_LAYOUT_EX. DRIVE_LAYOUT_INFORMATION_EX: PartitionStyle (0 MBR,
        /// 1 GPT, 2 RAW) at 0, PartitionCount at 4, then the MBR (Signature at 8) or GPT (DiskId at
        /// 8, StartingUsableOffset at 24, UsableLength at 32, MaxPartitionCount at 40) header and,
        /// from 48, 144-byte PARTITION_INFORMATION_EX entries. Unused entries are left out.
        /// </summary>
        public DiskLayoutInfo GetDiskLayoutInformationEx(string diskName)
        {
            byte[] output;
            // The disk is opened with access 0, so no read or write rights are requested and only
            // control requests are issued.
            using (IFileHandle disk = OpenDevice(diskName, 0))
            {
                // The buffer starts with room for 128 entries (48 + 128 * 144 = 18480 bytes). The
                // entry count doubles on each ERROR_INSUFFICIENT_BUFFER, to 256, 512 and so on,
                // and any other error throws.
                for (int entries = 128; ; entries *= 2)
                {
                    output = new byte[DriveLayoutHeaderSize + entries * PartitionInformationExSize];
                    uint returned;
                    // output keeps the last buffer tried, so after the loop it holds the
                    // successful reply even though the disk handle is already closed.
                    int error = IoControl(disk.SafeFileHandle, IOControlCode.IoctlDiskGetDriveLayoutEx, null, output, out returned);
                    if (error == 0)
                    {
                        break;
                    }

                    if (error != ErrorInsufficientBuffer)
                    {
                        throw Failure(error, Win32ApiLocalization.IOCTLSpecTypeFailed, diskName);
                    }
                }
            }

            DiskLayoutInfo layout;
            // PartitionStyle selects the header layout. RAW and any unknown style return null,
            // with no partition list.
            switch (BitConverter.ToInt32(output, 0))
            {
                case 0:
                    layout = new DiskLayoutInfoMbr { Signature = BitConverter.ToUInt32(output, 8) };
                    break;
                case 1:
                    layout = new DiskLayoutInfoGpt
                    {
                        DiskId = ReadGuid(output, 8),
                        StartingUsableOffset = BitConverter.ToUInt64(output, 24),
                        UsableLength = BitConverter.ToUInt64(output, 32),
                        MaxPartitionCount = BitConverter.ToUInt32(output, 40)
                    };
                    break;
                default:
                    return null;
            }

            // PartitionCount counts every entry slot in the reply, including unused slots that
            // ReadPartitionInformationEx rejects.
            int count = BitConverter.ToInt32(output, 4);
            for (int i = 0; i < count; i++)
            {
                // Entry i starts at 48 + 144i, so entry 0 is at 48 and entry 1 at 192.
                PartitionInfo partition = ReadPartitionInformationEx(output, DriveLayoutHeaderSize + i * PartitionInformationExSize);
                if (partition != null)
                {
                    layout.Partitions.Add(partition);
                }
            }

            return layout;
        }

        /// <summary>
        /// IOCTL_STORAGE_QUERY_PROPERTY for StorageDeviceProperty (STORAGE_PROPERTY_QUERY: PropertyId
        /// 0, QueryType 0). STORAGE_DEVICE_DESCRIPTOR holds BusType at offset 28.
        /// </summary>
        public StorageBusType GetDeviceControllerBusType(string diskName)
        {
            using (IFileHandle disk = OpenDevice(diskName, 0))
            {
                // The 12 zero bytes form STORAGE_PROPERTY_QUERY with PropertyId 0, QueryType 0 and
                // an empty AdditionalParameters. The 1024-byte output leaves room for the
                // descriptor's variable-length strings after its fixed part.
                byte[] output = DeviceIoControl(disk.SafeFileHandle, disk.Name, IOControlCode.IoctlStorageQueryProperty, new byte[12], 1024);
                return (StorageBusType)BitConverter.ToInt32(output, 28);
            }
        }

        #endregion

        #region Files

        public FileAttributes GetFileAttributes(string path)
        {
            // GetFileAttributes returns INVALID_FILE_ATTRIBUTES (0xFFFFFFFF) on failure rather
            // than a separate status, so that value alone signals an error.
            uint attributes = NativeMethods.GetFileAttributes(path);
            if (attributes == InvalidFileAttributes)
            {
                throw Failure(Win32ApiLocalization.FailedToOpenFile, path);
            }

            return (FileAttributes)attributes;
        }

        /// <summary>
        /// The path with junctions and mount points resolved, in drive-letter form (C:\data\); a
        /// trailing backslash of the input is kept.
        /// </summary>
        public string GetFinalPathName(string path)
        {
            // Access 0 with read, write and delete sharing opens the path only to ask for its
            // name, without blocking anyone else's access. FILE_FLAG_BACKUP_SEMANTICS is required
            // for a directory to be opened at all.
            using (SaferFileHandle handle = NativeMethods.CreateFile(path, 0, FileShare.Read | FileShare.Write | FileShare.Delete,
                IntPtr.Zero, CreationDisposition.OpenExisting, FileAttributes.FileFlagBackupSemantics, IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    throw Failure(Win32ApiLocalization.FailedToOpenFile, path);
                }

                var finalPath = new StringBuilder(MaxPath);
                // Flags 0 ask for the normalized path with its drive-letter (DOS) volume name.
                uint length = NativeMethods.GetFinalPathNameByHandle(handle, finalPath, (uint)finalPath.Capacity, 0);
                // When the buffer is too small, the return value is the required size including
                // the terminating NUL. The capacity grows to that size plus one, and the call runs
                // once more; on success the value excludes the NUL.
                if (length >= finalPath.Capacity)
                {
                    finalPath.Capacity = (int)length + 1;
                    length = NativeMethods.GetFinalPathNameByHandle(handle, finalPath, (uint)finalPath.Capacity, 0);
                }

                // A return of 0 means failure. The handle is still released by the using block.
                if (length == 0)
                {
                    throw Failure(Win32ApiLocalization.FailedToOpenFile, path);
                }

                string result = finalPath.ToString();
                // The result carries a \\?\ prefix. \\?\UNC\host\share\dir becomes
                // \\host\share\dir, \\?\C:\data becomes C:\data, and other forms are returned
                // unchanged.
                if (result.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
                {
                    result = @"\\" + result.Substring(8);
                }
                else if (result.StartsWith(@"\\?\", StringComparison.Ordinal))
                {
                    result = result.Substring(4);
                }

                // A trailing backslash is restored only when the input had one.
                // WithTrailingBackslash leaves alone a result that already ends in one, such as
                // C:\.
                return path.EndsWith(@"\", StringComparison.Ordinal) ? WithTrailingBackslash(result) : result;
            }
        }

        public void DeleteFile(string path)
        {
            if (!NativeMethods.DeleteFile(path))
            {
                throw Failure(Win32ApiLocalization.FailedToOpenFile, path);
            }
        }

        public void CopyFile(string existingFileName, string newFileName, bool failIfExists)
        {
            // With failIfExists true the copy fails when newFileName exists; with false the
            // existing file is overwritten.
            if (!NativeMethods.CopyFile(existingFileName, newFileName, failIfExists))
            {
                throw Failure(Win32ApiLocalization.FailedToCopyFile, existingFileName, newFileName);
            }
        }

        /// <summary>
        /// Only a path that starts with a drive letter can be on a mapped drive; a drive that is no
        /// network connection (or whose connection cannot be read) gives null.
        /// </summary>
        public string GetUncPathForMappedDrive(string path)
        {
            // A null path, one shorter than two characters, or one not starting with a letter and
            // a colon (such as \\host\share or a relative path) returns null before any call.
            if (path == null || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0]))
            {
                return null;
            }

            var remoteName = new StringBuilder(MaxPath);
            int length = remoteName.Capacity;
            // WNetGetConnection receives only the drive part, such as Z:. Any nonzero result,
            // including a drive that is local or not connected, gives null.
            if (NativeMethods.WNetGetConnection(path.Substring(0, 2), remoteName, ref length) != 0)
            {
                return null;
            }

            // The share's trailing backslash is trimmed and the rest of the path appended. For
            // example, remote \\host\share and Z:\docs\a.txt give \\host\share\docs\a.txt.
            return remoteName.ToString().TrimEnd('\\') + path.Substring(2);
        }

        /// <summary>
        /// The file version of an executable or library (major.minor.build.private).
        /// </summary>
        public Version GetVersionInfo(string filePath)
        {
            // FileVersionInfo reads the file's version resource; a file without version
            // information gives 0.0.0.0.
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(filePath);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }

        #endregion

        #region System

        public ulong GetTotalPhysicalMemory()
        {
            // GlobalMemoryStatusEx fails unless Length holds the structure's size before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
            if (!NativeMethods.GlobalMemoryStatusEx(ref status))
            {
                throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
            }

            // TotalPhys is the physical memory in bytes.
            return status.TotalPhys;
        }

        /// <summary>
        /// RtlGetVersion, then the family by version and product type (1 workstation, 2 domain
        /// controller, 3 server); Windows Server 2016, 2019 and 2022 share 10.0 and differ by build.
        /// </summary>

        public OSVersionInfo GetVersionEx()
        {
            // RtlGetVersion reports the running version without the manifest-based compatibility
            // adjustments that GetVersionEx applies. It also needs the size field set before the
            // call.
            var info = new OSVersionInfoEx { dwOSVersionInfoSize = (uint)Marshal.SizeOf(typeof(OSVersionInfoEx)) };
            int status = NativeMethods.RtlGetVersion(ref info);
            // RtlGetVersion returns an NTSTATUS, not a Win32 error, and the exception carries that
            // status as is.
            if (status != 0)
            {
                throw new Win32ApiFailedException(Win32ApiLocalization.FailedToGetOsVersionInfo, status);
            }

            bool workstation = info.wProductType == ProductType.VER_NT_WORKSTATION;
            OperatingSystemFamily family;
            // Major and minor versions are packed into one number: 6.1 gives 61, and 10.0 gives
            // 100, which falls to the default branch.
            switch (info.dwMajorVersion * 10 + info.dwMinorVersion)
            {
                case 50: family = OperatingSystemFamily.Windows2000; break;
                case 51: family = OperatingSystemFamily.WindowsXP; break;
                // 5.2 is Windows XP for a workstation and Windows Server 2003 otherwise. Domain
                // controllers count as servers throughout.
                case 52: family = workstation ? OperatingSystemFamily.WindowsXP : OperatingSystemFamily.WindowsServer2003; break;
                case 60: family = workstation ? OperatingSystemFamily.WindowsVista : OperatingSystemFamily.WindowsServer2008; break;
                case 61: family = workstation ? OperatingSystemFamily.Windows7 : OperatingSystemFamily.WindowsServer2008R2; break;
                case 62: family = workstation ? OperatingSystemFamily.Windows8 : OperatingSystemFamily.WindowsServer2012; break;
                case 63: family = workstation ? OperatingSystemFamily.Windows8_1 : OperatingSystemFamily.WindowsServer2012R2; break;
                default:
                    // Majors below 5 are unknown. Any other unlisted workstation version maps to
                    // Windows10, and an unlisted server version is told apart by build number.
                    if (info.dwMajorVersion < 5)
                    {
                        family = OperatingSystemFamily.Unknown;
                    }
                    else if (workstation)
                    {
                        family = OperatingSystemFamily.Windows10;
                    }
                    else
                    {
                        // Builds 20348 and up are Server 2022, 17763 and up are 2019, and lower
                        // builds, such as 14393, are 2016.
                        family = info.dwBuildNumber >= 20348 ? OperatingSystemFamily.WindowsServer2022
                            : info.dwBuildNumber >= 17763 ? OperatingSystemFamily.WindowsServer2019
                            : OperatingSystemFamily.WindowsServer2016;
                    }

                    break;
            }

            return new OSVersionInfo { OsFamily = family, NativeVersionInfo = info };
        }

        /// <summary>
        /// The executable of an installed service, without quotes and arguments; null when no
        /// service has that name.
        /// </summary>
        public string GetServicePathByName(string serviceName)
        {
            // missingIsNull is true, so a service that does not exist returns null instead of
            // throwing.
            return WithService(serviceName, ServiceQueryConfig, service =>
            {
                uint needed;
                // The first call, with no buffer, only learns the size. It must fail with
                // ERROR_INSUFFICIENT_BUFFER; anything else is an error.
                NativeMethods.QueryServiceConfig(service, IntPtr.Zero, 0, out needed);
                if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
                {
                    throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
                }

                // needed covers the structure plus the strings it points to, all of which the
                // system places in this one block.
                IntPtr config = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!NativeMethods.QueryServiceConfig(service, config, needed, out needed))
                    {
                        throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
                    }

                    // QUERY_SERVICE_CONFIG: three DWORDs, then lpBinaryPathName at pointer alignment.
                    string commandLine = Marshal.PtrToStringUni(Marshal.ReadIntPtr(config, IntPtr.Size == 8 ? 16 : 12));
                    // A quoted path ends at the next quote, so "C:\Program Files\x.exe" -k y gives
                    // C:\Program Files\x.exe. Without a closing quote, everything after the
                    // opening quote is kept.
                    if (commandLine.StartsWith("\"", StringComparison.Ordinal))
                    {
                        int end = commandLine.IndexOf('"', 1);
                        return end < 0 ? commandLine.Substring(1) : commandLine.Substring(1, end - 1);
                    }

                    return commandLine;
                }
                finally
                {
                    // The block is freed only after PtrToStringUni has copied the path, because
                    // the structure's string pointers lead into this block.
                    Marshal.FreeHGlobal(config);
                }
            }, true);
        }

        public ServiceControllerStatus GetServiceStatusByName(string serviceName)
        {
            // missingIsNull is false here, so a missing service throws.
            return WithService(serviceName, ServiceQueryStatus, service =>
            {
                // SERVICE_STATUS is seven DWORDs, and index 1 is dwCurrentState. Its values, from
                // 1 for stopped to 7 for paused, match ServiceControllerStatus.
                var status = new uint[7];
                if (!NativeMethods.QueryServiceStatus(service, status))
                {
                    throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
                }

                return (ServiceControllerStatus)status[1];
            }, false);
        }

        public void SetServiceStatus(IntPtr serviceHandle, ServiceStatus serviceStatus)
        {
            // SetServiceStatus takes a pointer, so the structure is marshalled into native memory
            // first and freed afterwards even on failure.
            IntPtr status = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(ServiceStatus)));
            try
            {
                Marshal.StructureToPtr(serviceStatus, status, false);
                if (!NativeMethods.SetServiceStatus(serviceHandle, status))
                {
                    throw Failure(Win32ApiLocalization.SetServiceStatusFailedService2, Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                Marshal.FreeHGlobal(status);
            }
        }

        /// <summary>
        /// A domain controller of the domain, with its address in IP form (\\192.168.0.1).
        /// </summary>
        public DomainControllerInfo DsGetDcName(string domainName)
        {
            // DS_IP_REQUIRED asks for a controller that has an IP address, so the address comes
            // back in dotted form. A null computer name means this computer.
            return GetDomainController(null, domainName,
                DsGetDcNameFlags.DS_DIRECTORY_SERVICE_REQUIRED | DsGetDcNameFlags.DS_IP_REQUIRED);
        }

        /// <summary>
        /// One processor per package (GetLogicalProcessorInformation, processor group 0): its
        /// cores, its logical processors, and the name and MHz the registry records for its first
        /// logical processor. The architecture is the operating system's (x64 or x86).
        /// </summary>
        public IList<Processor> GetProcessors()
        {
            uint length = 0;
            // The first call, with no buffer, learns the byte count. It must fail with
            // ERROR_INSUFFICIENT_BUFFER; anything else throws.
            NativeMethods.GetLogicalProcessorInformation(IntPtr.Zero, ref length);
            if (Marshal.GetLastWin32Error() != ErrorInsufficientBuffer)
            {
                throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
            }

            var entries = new List<SystemLogicalProcessorInformation>();
            IntPtr buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!NativeMethods.GetLogicalProcessorInformation(buffer, ref length))
                {
                    throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
                }

                // Entries are read at a stride of the structure size, 24 bytes on x86 and 32 on
                // x64. The offset + size <= length test reads only whole entries.
                int size = Marshal.SizeOf(typeof(SystemLogicalProcessorInformation));
                for (int offset = 0; offset + size <= length; offset += size)
                {
                    entries.Add((SystemLogicalProcessorInformation)Marshal.PtrToStructure(IntPtr.Add(buffer, offset), typeof(SystemLogicalProcessorInformation)));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            // Each core entry carries a mask of its logical processors. A core belongs to a
            // package when the two masks share a bit.
            var cores = entries.Where(x => x.Relationship == RelationProcessorCore).Select(x => x.ProcessorMask.ToUInt64()).ToList();
            var processors = new List<Processor>();
            foreach (ulong package in entries.Where(x => x.Relationship == RelationProcessorPackage).Select(x => x.ProcessorMask.ToUInt64()))
            {
                int first = 0;
                // This finds the lowest set bit of the package mask and stops at 63. For example,
                // mask 0xF0 gives 4, and the name and speed are then read from CentralProcessor\4.
                while (first < 63 && (package & (1UL << first)) == 0)
                {
                    first++;
                }

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CentralProcessorKey + first))
                {
                    // For package 0xF0 with core masks 0x30 and 0xC0, the result is 2 cores and 4
                    // threads. A missing registry key leaves ClockSpeed at 0 and Description null.
                    processors.Add(new Processor
                    {
                        Architecture = Environment.Is64BitOperatingSystem ? ProcessorArchitecture.x64 : ProcessorArchitecture.x86,
                        NumberOfCores = (ushort)cores.Count(core => (core & package) != 0),
                        NumberOfThreads = Enumerable.Range(0, 64).Count(bit => (package & (1UL << bit)) != 0),
                        ClockSpeed = Convert.ToInt64(key?.GetValue("~MHz") ?? 0),
                        Description = (key?.GetValue("ProcessorNameString") as string)?.Trim()
                    });
                }
            }

            return processors;
        }

        /// <summary>
        /// Reading a firmware variable fails with ERROR_INVALID_FUNCTION only on a machine booted
        /// from legacy BIOS; on UEFI it fails with a firmware error (or succeeds).
        /// </summary>
        public BiosType GetBiosType()
        {
            NativeMethods.GetFirmwareEnvironmentVariable(string.Empty, "{00000000-0000-0000-0000-000000000000}", IntPtr.Zero, 0);
            // Only the last error after the call decides the result; the call's return value is
            // ignored.
            return Marshal.GetLastWin32Error() == ErrorInvalidFunction ? BiosType.Bios : BiosType.Uefi;
        }

        /// <summary>
        /// The network interfaces the system reports (all enabled), loopback left out. Up counts
        /// as connected, Down and LowerLayerDown as media disconnected, NotPresent as hardware not
        /// present, Dormant as connecting, any other state as unknown. The MAC address is written
        /// 00:1A:2B:3C:4D:5E.
        /// </summary>
        public IEnumerable<NetworkAdapter> GetNetworkAdapters()
        {
            var adapters = new List<NetworkAdapter>();
            // Loopback interfaces are dropped; every other interface is listed whatever its state,
            // and IsEnabled is always set to true.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces().Where(x => x.NetworkInterfaceType != NetworkInterfaceType.Loopback))
            {
                // An interface without a physical address gets an empty MacAddress, since joining
                // no bytes yields an empty string.
                var adapter = new NetworkAdapter
                {
                    ConnectionName = nic.Name,
                    Description = nic.Description,
                    AdapterType = nic.NetworkInterfaceType.ToString(),
                    MacAddress = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(x => x.ToString("X2"))),
                    Speed = nic.Speed,
                    IsEnabled = true,
                    Status = ToConnectionStatus(nic.OperationalStatus)
                };

                // Both IPv4 and IPv6 unicast addresses are added as text, in the order the system
                // lists them.
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    adapter.IPAddresses.Add(address.Address.ToString());
                }

                adapters.Add(adapter);
            }

            return adapters;
        }

        #endregion

        #region Private helpers

        private static NetworkConnectionStatus ToConnectionStatus(OperationalStatus status)
        {
            // Testing, Unknown and any other status not listed fall to unknownConnection.
            switch (status)
            {
                case OperationalStatus.Up: return NetworkConnectionStatus.connected;
                case OperationalStatus.Down:
                case OperationalStatus.LowerLayerDown: return NetworkConnectionStatus.mediaDisconnected;
                case OperationalStatus.NotPresent: return NetworkConnectionStatus.hardwareNotPresent;
                case OperationalStatus.Dormant: return NetworkConnectionStatus.connecting;
                default: return NetworkConnectionStatus.unknownConnection;
            }
        }

        public ServerInfo[] GetServerInfo(string domain, ServerType type)
        {
            IntPtr buffer;
            int entriesRead, totalEntries;
            // Level 101 returns SERVER_INFO_101 entries, and -1 asks for all available data in one
            // buffer. A null server means this computer, and any nonzero status returns null
            // instead of throwing.
            if (NativeMethods.NetServerEnum(null, 101, out buffer, -1, out entriesRead, out totalEntries, (uint)type, domain, IntPtr.Zero) != 0)
            {
                return null;
            }

            try
            {
                int size = Marshal.SizeOf(typeof(NativeMethods.ServerInfo101));
                // Entries sit back to back in the buffer. Each entry is read at i times its size
                // and copied into a ServerInfo before the finally block frees the buffer.
                return Enumerable.Range(0, entriesRead)
                    .Select(i => (NativeMethods.ServerInfo101)Marshal.PtrToStructure(buffer + i * size, typeof(NativeMethods.ServerInfo101)))
                    .Select(info => new ServerInfo { ServerName = info.Name, Type = info.Type })
                    .ToArray();
            }
            finally
            {
                NativeMethods.NetApiBufferFree(buffer);
            }
        }

        public ServerType GetServerType(string serverName)
        {
            IntPtr buffer;
            // Any nonzero status, such as an unreachable server, gives ServerType.None.
            if (NativeMethods.NetServerGetInfo(serverName, 101, out buffer) != 0)
            {
                return ServerType.None;
            }

            try
            {
                // The type bits of SERVER_INFO_101 are cast directly to ServerType, and the buffer
                // is freed after the read.
                return (ServerType)((NativeMethods.ServerInfo101)Marshal.PtrToStructure(buffer, typeof(NativeMethods.ServerInfo101))).Type;
            }
            finally
            {
                NativeMethods.NetApiBufferFree(buffer);
            }
        }

        public Dictionary<System.Net.IPAddress, DeviceInfo> GetAllDevicesOnLAN()
        {
            int size = 0;
            // The first call, with no buffer, fills size with the bytes needed, and its status is
            // ignored. The true argument asks for rows sorted by address.
            NativeMethods.GetIpNetTable(IntPtr.Zero, ref size, true);
            IntPtr table = Marshal.AllocHGlobal(size);
            try
            {
                int error = NativeMethods.GetIpNetTable(table, ref size, true);
                if (error != 0)
                {
                    throw Failure(error, Win32ApiLocalization.InputOutputOperationFailed);
                }

                // MIB_IPNETTABLE: the row count, then 24-byte MIB_IPNETROWs (index, address length,
                // 8 address bytes, IPv4 address, type).
                var devices = new Dictionary<System.Net.IPAddress, DeviceInfo>();
                // MIB_IPNETTABLE starts with dwNumEntries, and the rows follow from byte 4 at a
                // stride of 24.
                int count = Marshal.ReadInt32(table);
                for (int i = 0; i < count; i++)
                {
                    IntPtr row = table + 4 + i * 24;
                    // dwPhysAddrLen is capped at the 8-byte address field, so a larger value
                    // cannot make the copy read past the row.
                    var mac = new byte[Math.Min(Marshal.ReadInt32(row, 4), 8)];
                    Marshal.Copy(row + 8, mac, 0, mac.Length);
                    var address = new System.Net.IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(row, 16)));
                    // If two rows carry the same address, the later row replaces the earlier one.
                    devices[address] = new DeviceInfo { PhysicalAddress = new PhysicalAddress(mac), DeviceType = ServerType.None };
                }

                return devices;
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }

        public void ChangeWindowsServiceStartType(string serviceName, WindowsServiceStartType startType)
        {
            // SERVICE_CHANGE_CONFIG is the access needed. SERVICE_NO_CHANGE leaves the service
            // type and error control as they are, and the null strings and pointer leave the other
            // settings unchanged.
            const uint serviceChangeConfig = 0x2;
            const uint serviceNoChange = 0xFFFFFFFF;
            WithService(serviceName, serviceChangeConfig, service =>
            {
                if (!NativeMethods.ChangeServiceConfig(service, serviceNoChange, (uint)startType, serviceNoChange, null, null, IntPtr.Zero, null, null, null, null))
                {
                    throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
                }

                // The value is unused; WithService only needs a result of some type.
                return true;
            }, false);
        }

        /// <summary>
        /// ERROR_MORE_DATA marks a reply that is valid but incomplete. It is used by
        /// GetVolumeMountPoints, GetVolumeBitmap and GetExtents.
        /// </summary>
        private const int ErrorMoreData = 234;

        private static DomainControllerInfo GetDomainController(string computerName, string domainName, DsGetDcNameFlags flags)
        {
            IntPtr info;
            // Empty names become null, which DsGetDcName reads as this computer and the domain it
            // belongs to.
            int error = NativeMethods.DsGetDcName(
                string.IsNullOrEmpty(computerName) ? null : computerName,
                string.IsNullOrEmpty(domainName) ? null : domainName,
                IntPtr.Zero,
                null,
                flags,
                out info);
            if (error != 0)
            {
                throw new Win32ApiFailedException(Win32ApiLocalization.UnableToGetServerInfo, error);
            }

            try
            {
                // The structure is copied into managed memory before NetApiBufferFree releases the
                // native block.
                return (DomainControllerInfo)Marshal.PtrToStructure(info, typeof(DomainControllerInfo));
            }
            finally
            {
                NativeMethods.NetApiBufferFree(info);
            }
        }

        private static T WithService<T>(string serviceName, uint access, Func<IntPtr, T> query, bool missingIsNull)
        {
            // The service control manager is opened with connect rights only. The rights each
            // query needs come from the access passed to OpenService.
            IntPtr manager = NativeMethods.OpenSCManager(null, null, ScmAccessMask.Connect);
            if (manager == IntPtr.Zero)
            {
                throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
            }

            try
            {
                IntPtr service = NativeMethods.OpenService(manager, serviceName, access);
                if (service == IntPtr.Zero)
                {
                    // The last error is read right after OpenService. Only
                    // ERROR_SERVICE_DOES_NOT_EXIST with missingIsNull set gives default(T), which
                    // is null for reference results.
                    if (missingIsNull && Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist)
                    {
                        return default(T);
                    }

                    throw Failure(Win32ApiLocalization.InputOutputOperationFailed);
                }

                try
                {
                    return query(service);
                }
                finally
                {
                    // Handles close in reverse order of opening, also when query throws.
                    NativeMethods.CloseServiceHandle(service);
                }
            }
            finally
            {
                NativeMethods.CloseServiceHandle(manager);
            }
        }

        private ulong GetGptAttributes(string volumeName)
        {
            // IOCTL_VOLUME_GET_GPT_ATTRIBUTES replies with one 64-bit attribute mask.
            byte[] output = VolumeIoControl(volumeName, IOControlCode.IoctlVolumeGetGptAttributes, null, 8);
            return BitConverter.ToUInt64(output, 0);
        }

        /// <summary>
        /// The kernel device a volume GUID path links to (\Device\HarddiskVolume1).
        /// </summary>
        private static string QueryDosDevice(string volumeName)
        {
            // QueryDosDevice takes the name without the \\?\ prefix and the trailing backslash.
            string dosName = volumeName.TrimEnd('\\');
            // For example, \\?\Volume{...}\ becomes Volume{...}. A name without the prefix is
            // passed on with only its trailing backslashes trimmed.
            if (dosName.StartsWith(@"\\?\", StringComparison.Ordinal))
            {
                dosName = dosName.Substring(4);
            }

            var target = new StringBuilder(MaxPath);
            // QueryDosDevice returns the number of characters stored, or 0 on failure. It can
            // store several NUL-separated targets, but ToString stops at the first NUL and keeps
            // only the first.
            if (NativeMethods.QueryDosDevice(dosName, target, target.Capacity) == 0)
            {
                throw Failure(Win32ApiLocalization.FailedToGetQueryMountPointsForDev, volumeName);
            }

            return target.ToString();
        }

        private static IFileHandle OpenDevice(string name, FileAccess access, FileAttributes flags = FileAttributes.FileFlagOverlapped,
            CreationDisposition creationDisposition = CreationDisposition.OpenExisting)
        {
            // A trailing backslash would open the root directory instead of the device.
            string path = name.TrimEnd('\\');
            // Read and write sharing lets other handles to the same volume, disk or file stay open
            // at the same time; delete sharing is not granted.
            SaferFileHandle handle = NativeMethods.CreateFile(path, access, FileShare.Read | FileShare.Write,
                IntPtr.Zero, creationDisposition, flags, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                var failure = Failure(Win32ApiLocalization.FailedToOpenFile, path);
                handle.Dispose();
                throw failure;
            }

            // FileHandle keeps the trimmed path as its Name, which error messages and
            // GetBadClusters build on.
            return new FileHandle(handle, path);
        }

        private static byte[] VolumeIoControl(string volumeName, IOControlCode code, byte[] input, int outputSize)
        {
            // The volume is opened with access 0, only for this one control request, and closed
            // right after.
            using (IFileHandle volume = OpenDevice(volumeName, 0))
            {
                return DeviceIoControl(volume.SafeFileHandle, volume.Name, code, input, outputSize);
            }
        }

        private static byte[] DiskIoControl(string diskName, IOControlCode code, int outputSize)
        {
            using (IFileHandle disk = OpenDevice(diskName, 0))
            {
                return DeviceIoControl(disk.SafeFileHandle, disk.Name, code, null, outputSize);
            }
        }

        /// <summary>
        /// One control request on a handle opened for overlapped I/O, waited for here; throws
        /// unless it succeeds.
        /// </summary>
        private static byte[] DeviceIoControl(SafeHandle device, string name, IOControlCode code, byte[] input, int outputSize)
        {
            var output = new byte[outputSize];
            uint returned;
            // Any nonzero error throws, ERROR_MORE_DATA included, so callers must size output for
            // the whole reply.
            int error = IoControl(device, code, input, output, out returned);
            if (error != 0)
            {
                throw Failure(error, Win32ApiLocalization.IOCTLSpecTypeFailed, name);
            }

            return output;
        }

        /// <summary>
        /// One control request; returns the Win32 error, 0 on success (ERROR_MORE_DATA leaves
        /// returned bytes in output). The buffers stay fixed until the request completes.
        /// </summary>
        private static int IoControl(SafeHandle device, IOControlCode code, byte[] input, byte[] output, out uint returned)
        {
            // Both arrays stay pinned until WaitOverlapped returns, that is until the request has
            // completed, because the driver reads and writes them while it runs.
            GCHandle pinnedInput = GCHandle.Alloc(input ?? new byte[0], GCHandleType.Pinned);
            GCHandle pinnedOutput = GCHandle.Alloc(output ?? new byte[0], GCHandleType.Pinned);
            try
            {
                return WaitOverlapped(device, 0, overlapped =>
                {
                    uint ignored;
                    // A null input, or a null or empty output, is passed as a null pointer with
                    // length 0. The byte count comes from GetOverlappedResult, not from this call.
                    return NativeMethods.DeviceIoControl(device, code,
                        input == null ? IntPtr.Zero : pinnedInput.AddrOfPinnedObject(), input == null ? 0 : (uint)input.Length,
                        output == null || output.Length == 0 ? IntPtr.Zero : pinnedOutput.AddrOfPinnedObject(), output == null ? 0 : (uint)output.Length,
                        out ignored, overlapped);
                }, out returned);
            }
            finally
            {
                pinnedOutput.Free();
                pinnedInput.Free();
            }
        }

        /// <summary>
        /// Starts one overlapped request at a file offset and waits for it. The event's low bit is
        /// set so that no completion packet reaches the thread pool the handle is bound to; the
        /// OVERLAPPED stays in native memory until the request completes. Returns the Win32 error,
        /// 0 on success.
        /// </summary>
        private static int WaitOverlapped(SafeHandle device, long fileOffset, Func<IntPtr, bool> start, out uint transferred)
        {
            transferred = 0;
            // The OVERLAPPED lives in unmanaged memory so its address cannot move while the
            // request runs.
            IntPtr overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            try
            {
                using (var completed = new ManualResetEvent(false))
                {
                    // fileOffset is split into 32-bit halves: 0x100000200 gives OffsetLow 0x200
                    // and OffsetHigh 1. Control requests pass 0.
                    var request = new NativeOverlapped
                    {
                        OffsetLow = unchecked((int)fileOffset),
                        OffsetHigh = (int)(fileOffset >> 32),
                        EventHandle = new IntPtr(completed.SafeWaitHandle.DangerousGetHandle().ToInt64() | 1)
                    };
                    Marshal.StructureToPtr(request, overlapped, false);

                    // A false return with ERROR_IO_PENDING means the request is still running. Any
                    // other error is returned at once, and the request never started.
                    if (!start(overlapped))
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error != ErrorIoPending)
                        {
                            return error;
                        }
                    }

                    // The wait (bWait true) covers both a request that finished at once and one
                    // still pending. It returns the final status and fills transferred.
                    return NativeMethods.GetOverlappedResult(device, overlapped, out transferred, true) ? 0 : Marshal.GetLastWin32Error();
                }
            }
            finally
            {
                // The OVERLAPPED is freed only after GetOverlappedResult has waited, or when the
                // request never started.
                Marshal.FreeHGlobal(overlapped);
            }
        }

        /// <summary>
        /// Reads length bytes at a file offset into the buffer; returns the bytes read (fewer at the
        /// end of a file).
        /// </summary>
        internal static ulong Read(IFileHandle file, IBuffer<byte> buffer, uint offsetInBuffer, ulong readOffset, ulong length)
        {
            // A read that reaches the end of the file stops short: ERROR_HANDLE_EOF makes Transfer
            // return the bytes actually read.
            return Transfer(file, buffer, offsetInBuffer, readOffset, length, true,
                (address, overlapped) => NativeMethods.ReadFile(file.SafeFileHandle, address, (uint)length, out _, overlapped));
        }

        /// <summary>
        /// Writes length bytes of the buffer at a file offset; returns the bytes written.
        /// </summary>
        internal static ulong Write(IFileHandle file, IBuffer<byte> buffer, uint offsetInBuffer, ulong writeOffset, ulong length)
        {
            // Writes get no end-of-file exception, so every error throws.
            return Transfer(file, buffer, offsetInBuffer, writeOffset, length, false,
                (address, overlapped) => NativeMethods.WriteFile(file.SafeFileHandle, address, (uint)length, out _, overlapped));
        }

        /// <summary>
        /// Pins the buffer and runs one overlapped ReadFile/WriteFile on length bytes from
        /// offsetInBuffer at fileOffset; returns the bytes moved. ERROR_HANDLE_EOF ends a read
        /// short instead of failing it when endOfFileEndsTransfer is set.
        /// </summary>
        private static ulong Transfer(IFileHandle file, IBuffer<byte> buffer, uint offsetInBuffer, ulong fileOffset, ulong length,
            bool endOfFileEndsTransfer, Func<IntPtr, IntPtr, bool> call)
        {
            // The range check is done in 64 bits so the sum cannot overflow. For example, offset
            // 4096 with length 8192 fails on a 10000-byte buffer.
            if ((ulong)offsetInBuffer + length > buffer.Length)
            {
                throw new ArgumentException(Win32ApiLocalization.TheSumOfOffsetintoBufferAndLengthExceedSizeOfBuf);
            }

            // buffer.Block is the backing array, kept pinned until WaitOverlapped has seen the
            // request complete.
            GCHandle pinned = GCHandle.Alloc(buffer.Block, GCHandleType.Pinned);
            try
            {
                // The address is the pinned array's start, plus the buffer's own StartingOffset
                // within it, plus offsetInBuffer.
                IntPtr address = new IntPtr(pinned.AddrOfPinnedObject().ToInt64() + buffer.StartingOffset + offsetInBuffer);
                uint transferred;
                int error = WaitOverlapped(file.SafeFileHandle, (long)fileOffset, overlapped => call(address, overlapped), out transferred);
                if (error != 0 && !(endOfFileEndsTransfer && error == ErrorHandleEof))
                {
                    throw Failure(error, Win32ApiLocalization.OperationOnBytesFailed, length, error);
                }

                return transferred;
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// Moves the end of the file to size bytes (SetFilePointerEx from the start, SetEndOfFile).
        /// </summary>
        internal static void SetFileSize(IFileHandle file, ulong size)
        {
            long position;
            // Move method 0 is FILE_BEGIN, so size is an absolute position, and SetEndOfFile then
            // shortens or extends the file to it.
            if (!NativeMethods.SetFilePointerEx(file.SafeFileHandle, (long)size, out position, 0))
            {
                throw Failure(Win32ApiLocalization.FailedToSetFilePointerToSpecSize, size);
            }

            if (!NativeMethods.SetEndOfFile(file.SafeFileHandle))
            {
                throw Failure(Win32ApiLocalization.FailedToSetEndOfFileToSize, size);
            }
        }

        /// <summary>
        /// The bad clusters of an NTFS volume: the allocated runs of its $BadClus:$Bad stream
        /// (FSCTL_GET_RETRIEVAL_POINTERS; RETRIEVAL_POINTERS_BUFFER: ExtentCount at 0, StartingVcn
        /// at 8, then NextVcn/Lcn pairs from 16, Lcn -1 for unallocated runs). None when the stream
        /// cannot be opened (no NTFS).
        /// </summary>
        internal static IEnumerable<ClusterExtent> GetBadClusters(IFileHandle volume)
        {
            var extents = new List<ClusterExtent>();
            IFileHandle badClusters;
            try
            {
                // The bad-cluster stream is opened through the volume's path with only
                // FILE_READ_ATTRIBUTES (0x80); no data access is requested.
                badClusters = OpenDevice(volume.Name + @"\$BadClus:$Bad:$DATA", (FileAccess)FileReadAttributes);
            }
            catch (Win32ApiFailedException)
            {
                // Any failure to open the stream gives an empty list rather than an exception.
                return extents;
            }

            using (badClusters)
            {
                return GetExtents(badClusters);
            }
        }

        /// <summary>
        /// The allocated runs of an opened file or stream (FSCTL_GET_RETRIEVAL_POINTERS;
        /// RETRIEVAL_POINTERS_BUFFER: ExtentCount at 0, StartingVcn at 8, then NextVcn/Lcn pairs
        /// from 16, Lcn -1 for unallocated runs), as volume clusters.
        /// </summary>
        internal static IEnumerable<ClusterExtent> GetExtents(IFileHandle file)
        {
            var extents = new List<ClusterExtent>();
            long vcn = 0;
            // The buffer is a 16-byte header plus room for 1024 NextVcn/Lcn pairs per request.
            var output = new byte[16 + 16 * 1024];
            while (true)
            {
                uint returned;
                int error = IoControl(file.SafeFileHandle, IOControlCode.FsctlGetRetrievalPointers, BitConverter.GetBytes(vcn), output, out returned);
                // ERROR_HANDLE_EOF comes when the starting VCN is at or past the end of the data,
                // or the data has no clusters, so it ends the list with what was collected.
                if (error == ErrorHandleEof)
                {
                    return extents;
                }

                // ERROR_MORE_DATA means the buffer filled. The pairs in it are valid, and the loop
                // asks again from the last VCN.
                if (error != 0 && error != ErrorMoreData)
                {
                    throw Failure(error, Win32ApiLocalization.IOCTLSpecTypeFailed, file.Name);
                }

                int count = BitConverter.ToInt32(output, 0);
                // runVcn starts at StartingVcn and moves to each NextVcn, so a run's length is
                // NextVcn minus the previous value. For StartingVcn 0 with pairs (10, Lcn 500),
                // (15, -1), (20, 900), the extents are 500 with length 10 and 900 with length 5.
                long runVcn = BitConverter.ToInt64(output, 8);
                for (int i = 0; i < count; i++)
                {
                    long nextVcn = BitConverter.ToInt64(output, 16 + i * 16);
                    long lcn = BitConverter.ToInt64(output, 24 + i * 16);
                    if (lcn != -1)
                    {
                        extents.Add(new ClusterExtent { ClusterOffset = (ulong)lcn, ClusterLength = (ulong)(nextVcn - runVcn) });
                    }

                    runVcn = nextVcn;
                }

                // The count == 0 check stops the loop from asking again from the same VCN forever.
                if (error == 0 || count == 0)
                {
                    return extents;
                }

                // The next request starts at the end of the last run seen.
                vcn = runVcn;
            }
        }

        /// <summary>
        /// One PARTITION_INFORMATION_EX: PartitionStyle at 0, StartingOffset at 8, PartitionLength
        /// at 16, PartitionNumber at 24, then from 32 the MBR part (PartitionType, BootIndicator,
        /// RecognizedPartition, HiddenSectors at 36) or the GPT part (PartitionType, PartitionId,
        /// Attributes at 64, 36-character Name at 72). Null for an unused entry.
        /// </summary>
        private static PartitionInfo ReadPartitionInformationEx(byte[] data, int offset)
        {
            PartitionInfo partition;
            // PartitionStyle 0 is MBR; any other value is read with the GPT layout.
            if (BitConverter.ToInt32(data, offset) == 0)
            {
                // An MBR PartitionType of 0 marks an unused slot.
                if (data[offset + 32] == 0)
                {
                    return null;
                }

                // RecognizedPartition at byte 34 is not read; BootIndicator is any nonzero byte.
                partition = new PartitionInfoMbr
                {
                    PartitionType = (PartitionType)data[offset + 32],
                    BootIndicator = data[offset + 33] != 0,
                    HiddenSectors = BitConverter.ToUInt32(data, offset + 36)
                };
            }
            else
            {
                Guid type = ReadGuid(data, offset + 32);
                // A type equal to Guid.Empty marks an unused GPT slot.
                if (type == Guid.Empty)
                {
                    return null;
                }

                // Name is 36 UTF-16 characters in 72 bytes, and the NUL padding after the name is
                // trimmed.
                partition = new PartitionInfoGpt
                {
                    PartitionType = type,
                    PartitionId = ReadGuid(data, offset + 48),
                    Attributes = BitConverter.ToUInt64(data, offset + 64),
                    Name = Encoding.Unicode.GetString(data, offset + 72, 72).TrimEnd('\0')
                };
            }

            // These three fields have the same offsets in both styles, so they are set after the
            // style branch.
            partition.StartingOffset = BitConverter.ToUInt64(data, offset + 8);
            partition.PartitionLength = BitConverter.ToUInt64(data, offset + 16);
            partition.PartitionNumber = BitConverter.ToUInt32(data, offset + 24);
            return partition;
        }

        private static Guid ReadGuid(byte[] data, int offset)
        {
            // new Guid(byte[]) reads the first three fields little-endian, which matches how a
            // GUID lies in memory, so the copied bytes give the stored GUID.
            var bytes = new byte[16];
            Array.Copy(data, offset, bytes, 0, 16);
            return new Guid(bytes);
        }

        private static string WithTrailingBackslash(string path)
        {
            // For example, C:\mnt becomes C:\mnt\, and C:\mnt\ stays unchanged.
            return path.EndsWith(@"\", StringComparison.Ordinal) ? path : path + @"\";
        }

        /// <summary>
        /// The exception for the call that just failed; reads the last Win32 error first.
        /// </summary>
        private static Win32ApiFailedException Failure(string format, params object[] args)
        {
            // This must run right after the failing call, because any API call in between, such as
            // closing a handle, can change the last error.
            return Failure(Marshal.GetLastWin32Error(), format, args);
        }

        private static Win32ApiFailedException Failure(int error, string format, params object[] args)
        {
            // The message is formatted with SafeFormatter in the localization culture, and the
            // error code is attached to the exception.
            return new Win32ApiFailedException(SafeFormatter.Format(Win32ApiLocalization.Culture, format, args), error);
        }

        #endregion
    }
}
