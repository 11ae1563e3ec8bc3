using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using ConnectParameters = Replay.Common.Contracts.Virtualization.VddkApi.ConnectParameters;
using CreateParameters = Replay.Common.Contracts.Virtualization.VddkApi.CreateParameters;

namespace Replay.Common.Client
{
    /// <summary>
    /// The disk library as the VMware proxy process serves it: connections and disks are handles
    /// (numbers) in that process, sent as numbers or as their text. A failure of the library comes
    /// back as WCFClientBase.ClientServerErrorException with the library's exception inside.
    /// </summary>
    public interface IVddkApiManagementCommonClient
    {
        long Connect(ConnectParameters connectParameters);

        long ConnectEx(string readOnly, string snapshotRef, string transportModes, ConnectParameters connectParameters);

        void Disconnect(string connectionHandle);

        void Cleanup(string shouldLog, ConnectParameters connectParameters);

        void Create(string path, CreateParameters createParameters);

        void CreateChild(long diskHandle, string childPath, DiskType diskType);

        void Attach(long parentDiskHandle, long childDiskHandle);

        long Open(OpenDiskParameters openDiskParameters);

        void Close(string diskHandle);

        byte[] Read(long diskHandle, ulong startSector, ulong numberOfSectors);

        void Write(long diskHandle, ulong startSector, ulong numberOfSectors, byte[] data);

        bool DiskExists(string path, string connectionHandle);

        void Delete(string path, string connectionHandle);

        string[] GetMetadataKeys(long diskHandle);

        string ReadMetadata(long diskHandle, string key);

        void WriteMetadata(long diskHandle, VddkDiskMetadata diskMetadata);

        DiskInfo GetDiskInfo(long diskHandle);

        bool TryPrepareForAccess(AccessParameters accessParameters);

        void EndAccess(AccessParameters accessParameters);

        string GetTransportMode(string diskHandle);

        bool HandleExists(string handle);

        string CloneDiskFromLocalToRemote(CloneDiskFromLocalToRemoteRequest request);

        CloneDiskResponse GetCloneDiskProgress(string id);

        void CancelCloneDisk(string id);

        /// <summary>Opens the open disks as one set (VixMntapi); the set's handle.</summary>
        long OpenDiskSet(long[] diskHandles, bool openReadOnly);

        void CloseDiskSet(string diskSetHandle);

        /// <summary>One handle per volume of the set's disks; they are freed with the set.</summary>
        long[] GetVolumeHandles(long diskSetHandle);

        void MountVolume(long volumeHandle, bool readOnly);

        void DismountVolume(long volumeHandle, bool force);

        /// <summary>Where the volume is mounted; null while it is not.</summary>
        string GetVolumeMountPoint(long volumeHandle);

        /// <summary>Asks the process to end.</summary>
        void ExitApplication();
    }
}
