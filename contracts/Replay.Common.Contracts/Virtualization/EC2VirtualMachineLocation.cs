/*
 * Holds the settings for launching a machine into EC2 and builds a display description from them.
 * Every value is fixed at construction except the security group ids.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// An Amazon EC2 instance: the account's access id, the VPC, the security groups (none unless
    /// set) and the instance options.
    /// </summary>
    public class EC2VirtualMachineLocation : VirtualMachineLocation, IEC2VirtualMachineLocation
    {
        /// <summary>
        /// The name goes to the base location. The other values are stored as given, without
        /// checks, so any of them may be null or empty.
        /// </summary>
        public EC2VirtualMachineLocation(string accessId, string virtualPrivateCloudId, bool copyUserData, bool enableTerminationProtection,
            bool terminateOnShutdown, bool enableCloudwatch, string name)
            : base(name)
        {
            AccessId = accessId;
            VirtualPrivateCloudId = virtualPrivateCloudId;
            CopyUserData = copyUserData;
            EnableTerminationProtection = enableTerminationProtection;
            TerminateOnShutdown = terminateOnShutdown;
            EnableCloudwatch = enableCloudwatch;
        }

        public string AccessId { get; }

        public string VirtualPrivateCloudId { get; }

        public bool CopyUserData { get; }

        public bool EnableTerminationProtection { get; }

        public bool TerminateOnShutdown { get; }

        public bool EnableCloudwatch { get; }

        /// <summary>
        /// Settable, and null until assigned, unlike the other values, which are read-only after
        /// construction.
        /// </summary>
        public IEnumerable<string> SecurityGroupIds { get; set; }

        /// <summary>
        /// Joins the access id, VPC id and name with slashes, e.g. "EC2 key/vpc-1/web". A null part
        /// becomes empty in the concatenation.
        /// </summary>
        public override string Description => "EC2 " + AccessId + "/" + VirtualPrivateCloudId + "/" + Name;
    }
}
