using Microsoft.WindowsAzure.Storage.Blob;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// VHD disks kept as page blobs in a blob container: a fixed base and its snapshot layer.
    /// </summary>
    public interface IWindowsAzureVhdVirtualDiskFactory
    {
        IVirtualDisk CreateWindowsAzure(CloudBlobContainer blobContainer, string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume);

        IVirtualDisk OpenWindowsAzure(CloudBlobContainer blobContainer, string path);
    }
}
