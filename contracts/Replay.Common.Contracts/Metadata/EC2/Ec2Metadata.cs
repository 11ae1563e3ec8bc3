namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// What an EC2 instance's metadata service tells of it.
    /// </summary>
    public class Ec2Metadata
    {
        public string InstanceId { get; set; }

        /// <summary>
        /// The availability zone, e.g. "us-east-1a".
        /// </summary>
        public string Zone { get; set; }

        public EC2Region Region { get; set; }

        public string RegionDescription { get; set; }

        public string InstanceType { get; set; }

        public string AmiId { get; set; }

        public byte[] UserData { get; set; }

        public Ec2EbsVolumeCollection EbsVolumes { get; set; }

        public Ec2VpcInfo VpcInfo { get; set; }

        public Ec2SecurityGroupCollection SecurityGroupIds { get; set; }

        public string KeyPairName { get; set; }

        /// <summary>
        /// The OpenSSH public key of the key pair, Base64-encoded.
        /// </summary>
        public string EncodedPublicKey { get; set; }
    }
}
