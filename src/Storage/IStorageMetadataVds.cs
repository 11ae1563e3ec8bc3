namespace Replay.Common.Implementation.Storage
{
    using System;
    using System.Collections.Generic;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Implementation.Storage.VdsWrapper;

    /// <summary>Represents the contract for a <see cref="StorageMetadataVds" /> class.</summary>
    public interface IStorageMetadataVds : IStorageMetadata, IDisposable
    {
        /// <summary>Gets the providers.</summary>
        ICollection<IVdsProvider> Providers { get; }

        /// <summary>Gets the unallocated disks.</summary>
        ICollection<IVdsDisk> UnallocatedDisks { get; }

        /// <summary>Finds the VDS disk by its GUID.</summary>
        /// <param name="id">The disk's ID.</param>
        /// <returns>IVdsDisk.</returns>
        IVdsDisk FindDisk(Guid id);

        /// <summary>Finds the VDS volume by its ID.</summary>
        /// <param name="id">The volume's ID.</param>
        /// <returns>IVdsVolume.</returns>
        IVdsVolume FindVolume(Guid id);

        /// <summary>Finds the advanced disk using disk id.</summary>
        /// <param name="diskId">The ID of the disk to find.</param>
        /// <returns>IVdsDisk.</returns>
        IVdsDisk FindAdvancedDisk(Guid diskId);
    }
}
