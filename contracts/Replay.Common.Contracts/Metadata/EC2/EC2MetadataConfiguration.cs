using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// Settings of the EC2 metadata service.
    /// </summary>
    [DataContract]
    public class EC2MetadataConfiguration
    {
        /// <summary>
        /// How long the first request to the metadata endpoint may take before the machine is
        /// taken for no EC2 instance.
        /// </summary>
        [DataMember]
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(2);
    }
}
