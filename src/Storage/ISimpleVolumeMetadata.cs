namespace Replay.Common.Implementation.Storage
{
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Storage.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;

    /// <summary>
    /// Represents the contract for SimpleVolumeMetadata.
    /// </summary>
    public interface ISimpleVolumeMetadata : IVolumeMetadata
    {
        /// <summary>Gets the disk extent for this volume.</summary>
        /// <remarks>Valid only for simple volumes.</remarks>
        IDiskExtent DiskExtent { get; }

        /// <summary>Gets the partition type for this volume.</summary>
        PartitionType PartitionType { get; }
    }
}
