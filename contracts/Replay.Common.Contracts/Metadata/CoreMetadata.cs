using System;
using Replay.Common.Contracts.Metadata.EC2;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The Core's own machine: whether it runs in EC2 and, if so, its instance, and its version.
    /// </summary>
    public class CoreMetadata
    {
        public bool IsEc2Instance { get; set; }

        public Ec2Metadata Ec2Metadata { get; set; }

        /// <summary>The Core's version; a Hyper-V target wants its agent at this version.</summary>
        public Version Version { get; set; }
    }
}
