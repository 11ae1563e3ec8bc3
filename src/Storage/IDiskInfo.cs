namespace Replay.Common.Implementation.Storage
{
    using System;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;

    /// <summary>Represents the contract for a DiskInfo.</summary>
    public interface IDiskInfo
    {
        /// <summary>Gets the Guid.</summary>
        Guid Id { get; }

        /// <summary>Gets the disk name.</summary>
        string Name { get; }

        /// <summary>Gets the disk number.</summary>
        uint Number { get; }

        /// <summary>Gets the disk signature.</summary>
        /// <remarks>Valid only for mbr drives.</remarks>
        uint Signature { get; }

        /// <summary>Gets the disk capacity in bytes.</summary>
        ulong Capacity { get; }

        /// <summary>Gets Bytes Per Sector.</summary>
        ulong BytesPerSector { get; }

        /// <summary>Gets the media type.</summary>
        MediaType MediaType { get; }

        /// <summary>Gets the disk partition style.</summary>
        PartitionStyle PartitionStyle { get; }

        /// <summary>Gets the disk layout information.</summary>
        DiskLayoutInfo DiskLayoutInfo { get; }

        /// <summary>Gets the disk geometry information.</summary>
        DiskGeometryInfo DiskGeometryInfo { get; }

        /// <summary>Gets a value indicating whether this disk is dynamic or not.</summary>
        bool IsDynamic { get; }

        /// <summary>Gets a value indicating whether this disk is readonly or not.</summary>
        bool IsReadOnly { get; }

        /// <summary>Gets the bus type for this disk.</summary>
        StorageBusType BusType { get; }

        /// <summary>Gets a value indicating whether this disk is online or not.</summary>
        bool IsOnline { get; }
    }
}
