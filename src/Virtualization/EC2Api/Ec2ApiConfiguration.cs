/*
 * Holds the retry limits and per-attempt timeouts for attaching and detaching EC2 volumes and for
 * waiting until an instance is ready, and carries them through data-contract serialization.
 * Callers pass timeouts in seconds and read them back as TimeSpan values.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    [Serializable]
    [DataContract(Name = "mountabilityConfiguration", Namespace = "http://backupvendor.example/management/api/2010/05")]
    public class Ec2ApiConfiguration
    {
        /// <summary>
        /// Timeouts arrive as seconds and are converted with TimeSpan.FromSeconds, so 30 becomes
        /// 00:00:30. NaN or out-of-range values make that call throw.
        /// </summary>
        public Ec2ApiConfiguration(uint maxAttachEc2VolumeAttemptCount, double maxAttachEc2VolumeAttemptTimeout, uint maxDetachEc2VolumeAttemptCount, double maxDetachEc2VolumeAttemptTimeout, 
            uint instanceReadyAttemptsCount, double instanceReadyWaitTimeout)
        {
            MaxAttachEc2VolumeAttemptCount = maxAttachEc2VolumeAttemptCount;
            MaxAttachEc2VolumeAttemptTimeout = TimeSpan.FromSeconds(maxAttachEc2VolumeAttemptTimeout);

            MaxDetachEc2VolumeAttemptCount = maxDetachEc2VolumeAttemptCount;
            MaxDetachEc2VolumeAttemptTimeout = TimeSpan.FromSeconds(maxDetachEc2VolumeAttemptTimeout);

            InstanceReadyAttemptsCount = instanceReadyAttemptsCount;
            InstanceReadyWaitTimeout = TimeSpan.FromSeconds(instanceReadyWaitTimeout);
        }

        /// <summary>
        /// Defaults: 10 attach and 10 detach attempts at 30 seconds each, and 200 instance-ready
        /// attempts at 30 seconds. DataContractSerializer does not run constructors, so a
        /// deserialized member absent from the payload stays 0 or TimeSpan.Zero.
        /// </summary>
        public Ec2ApiConfiguration()
            : this(10, 30, 10, 30, 200, 30)
        {
        }

        [DataMember(Name = "maxAttachEc2VolumeAttemptCount")]
        public uint MaxAttachEc2VolumeAttemptCount
        {
            get; set;
        }

        [DataMember(Name = "maxAttachEc2VolumeAttemptTimeout")]
        public TimeSpan MaxAttachEc2VolumeAttemptTimeout
        {
            get; set;
        }


        [DataMember(Name = "maxDetachEc2VolumeAttemptCount")]
        public uint MaxDetachEc2VolumeAttemptCount
        {
            get; set;
        }

        [DataMember(Name = "maxDetachEc2VolumeAttemptTimeout")]
        public TimeSpan MaxDetachEc2VolumeAttemptTimeout
        {
            get; set;
        }

        [DataMember(Name = "instanceReadyAttemptsCount")]
        public uint InstanceReadyAttemptsCount
        {
            get; set;
        }

        /// <summary>
        /// This member's serialized name starts with a capital letter, unlike the others, so
        /// payloads must use that exact key.
        /// </summary>
        [DataMember(Name = "InstanceReadyWaitTimeout")]
        public TimeSpan InstanceReadyWaitTimeout
        {
            get; set;
        }

        /// <summary>
        /// Writes three CRLF-separated lines with the invariant culture, for example "Attach count:
        /// 10, Timeout: 00:00:30".
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "Attach count: {0}, Timeout: {1}\r\nDetach count: {2}, Timeout: {3}\r\nInstance Ready count: {4}, Timeout: {5}",
                MaxAttachEc2VolumeAttemptCount, MaxAttachEc2VolumeAttemptTimeout,
                MaxDetachEc2VolumeAttemptCount, MaxDetachEc2VolumeAttemptTimeout,
                InstanceReadyAttemptsCount, InstanceReadyWaitTimeout);
        }
    }
}
