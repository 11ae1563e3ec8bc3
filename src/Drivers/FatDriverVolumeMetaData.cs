namespace Replay.Common.Implementation.Drivers
{
    using System;
    using System.Runtime.Serialization;

    // Disable StyleCop rule forcing the XML documentation for fields which make no sense due to DataContract.
    #pragma warning disable 1591

    /// <summary>
    /// Contains generic data about a physical volume of a fat (fat16/fat32) file system.
    /// </summary>
    [DataContract(Name = "fatDriverVolumeMetadata", Namespace = "http://ralridor.com/management/api/2010/05")]
    public class FatDriverVolumeMetadata
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is enabled; otherwise, <c>false</c>.
        /// </value>
        [DataMember(Name = "enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the epoch number.
        /// </summary>
        /// <value>
        /// The epoch number.
        /// </value>
        [DataMember(Name = "epochNumber")]
        public uint EpochNumber { get; set; }

        /// <summary>
        /// Gets or sets the previous epoch number.
        /// </summary>
        /// <value>
        /// The previous epoch number.
        /// </value>
        [DataMember(Name = "previousEpochNumber")]
        public uint PreviousEpochNumber { get; set; }

        /// <summary>
        /// Gets or sets the restored epoch number.
        /// </summary>
        /// <value>
        /// The restored epoch number.
        /// </value>
        [DataMember(Name = "restoredEpochNumber")]
        public uint RestoredEpochNumber { get; set; }
    }
}
