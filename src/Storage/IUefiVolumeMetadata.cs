namespace Replay.Common.Implementation.Storage
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Replay.Common.Contracts.Storage;

    /// <summary>Contract for <see cref="UefiVolumeMetadata" />.</summary>
    [SuppressMessage("Microsoft.Design", "CA1040:AvoidEmptyInterfaces", Justification = "This is my know-how design approach")]
    public interface IUefiVolumeMetadata : ISimpleVolumeMetadata
    {
        /// <summary>Gets the partition identifier.</summary>
        Guid PartitionId { get; }
    }
}
