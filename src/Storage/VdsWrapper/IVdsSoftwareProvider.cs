/*
 * A provider that can set up a new disk and pack with a chosen partition style, and create a
 * volume of a given size on a disk, returning the new volume id.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;
    using Microsoft.Storage.Vds;

    public interface IVdsSoftwareProvider : IVdsProvider
    {
        void CreateNewDiskAndPack(Guid diskId, PartitionStyle partitionStyle);
        Guid CreateNewVolume(Guid diskId, ulong volumeSize);
    }
}
