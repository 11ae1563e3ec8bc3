namespace Replay.Common.Implementation.Storage
{
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Implementation.Storage.VdsWrapper;

    /// <summary>Represents the contract for a <see cref="DiskMetadataVds" /> class.</summary>
    public interface IDiskMetadataVds : IDiskMetadata
    {
        /// <summary>Gets the VDS disk.</summary>
        IVdsDisk VdsDisk { get; }

        /// <summary>Refresh storage metadata.</summary>
        void RefreshStorageMetadata();

        /// <summary>Replaces an existing disk area with a new one.</summary>
        /// <param name="existingArea">
        /// The existing disk area.
        /// Can be NULL.
        /// </param>
        /// <param name="newArea">
        /// The new disk area.
        /// Can be NULL.
        /// </param>
        void ReplaceDiskArea(IDiskArea existingArea, IDiskArea newArea);
    }
}
