using System;
using System.Collections.Generic;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.VddkApi.Contracts
{
    /// <summary>
    /// VMware's virtual disk library (VixDiskLib, and VixMntapi for disk sets): connections to a
    /// host or to local files, virtual disks opened by path, their sectors and metadata. Sector
    /// offsets and counts are in 512-byte sectors. Failures of the library throw
    /// VddkApiException with its VixError code.
    /// </summary>
    public interface IVddkApi : IDisposable
    {
        /// <summary>Loads the library from libDir with its configuration file; messages go to the three loggers.</summary>
        void InitEx(Action<string> logInfo, Action<string> logWarning, Action<string> logPanic, string libDir, string configFile);

        void Exit();

        /// <summary>A connection; with no server name the paths are local files.</summary>
        IVddkConnection Connect(ConnectParameters connectParameters);

        /// <summary>A connection to a virtual machine (its snapshot, where named) over the transport modes named.</summary>
        IVddkConnection ConnectEx(ConnectParameters connectParameters, bool readOnly, string snapshotRef, string transportModes);

        void Create(IVddkConnection connection, string path, CreateParameters createParameters,
            Func<object, int, bool> progressCallback, object progressCallbackState);

        /// <summary>Creates a child (redo log) of the open disk at childPath.</summary>
        void CreateChild(IVddkDiskHandle diskHandle, string childPath, DiskType diskType,
            Func<object, int, bool> progressCallback, object progressCallbackState);

        IVddkDiskHandle Open(IVddkConnection connection, string path, OpenFlags openFlags);

        void Read(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, byte[] buffer);

        void Write(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, byte[] buffer);

        bool DiskExists(IVddkConnection connection, string path);

        void Delete(IVddkConnection connection, string path);

        string[] GetMetadataKeys(IVddkDiskHandle diskHandle);

        string ReadMetadata(IVddkDiskHandle diskHandle, string key);

        void WriteMetadata(IVddkDiskHandle diskHandle, string key, string value);

        DiskInfo GetDiskInfo(IVddkDiskHandle diskHandle);

        /// <summary>Removes what failed connections with these parameters left behind.</summary>
        void Cleanup(ConnectParameters connectParameters);

        /// <summary>The transport the open disk is read and written over (file, san, hotadd, nbd, nbdssl).</summary>
        string GetTransportMode(IVddkDiskHandle diskHandle);

        bool HandleExists(IntPtr handle);

        /// <summary>Opens the disks as one set whose volumes can be mounted.</summary>
        IVddkDiskSetHandle OpenDiskSet(IList<IVddkDiskHandle> diskHandles, bool openReadOnly);

        IVddkVolumeHandlesCollection GetVolumeHandles(IVddkDiskSetHandle diskSetHandle);
    }
}
