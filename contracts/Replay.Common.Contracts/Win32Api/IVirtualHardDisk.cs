/*
 * Works on one opened VHD or VHDX file. It attaches and detaches the disk, reads its size and
 * identifier, and reads, writes and deletes custom metadata entries keyed by GUID.
 */
using System;
using Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// One open VHD/VHDX file.
    /// </summary>
    public interface IVirtualHardDisk : IDisposable
    {
        /// <summary>
        /// Attaching exposes the disk as a device; GetPhysicalPath then gives that device's path.
        /// </summary>
        void Attach(AttachVirtualDiskFlags flags, AttachVirtualDiskParameters parameters);

        void Detach();

        string GetPhysicalPath();

        GetVirtualDiskInfoSize GetSizeInformation();

        Guid GetDiskIdentifier();

        void TakeOfflineWritable();

        void Close();

        void WriteCustomMetadata(Guid key, byte[] value);

        byte[] ReadCustomMetadata(Guid key);

        void DeleteCustomMetadata(Guid key);
    }
}
