/*
 * Mirrors one EC2 instance locally: its status, tags and attached volumes, plus operations that
 * change them through the server's Amazon client. Volume attach and detach send a request and then
 * poll DescribeVolumes until the volume reaches an expected state or a configured attempt limit
 * runs out. The local Volumes list changes only after AWS confirms the attach or detach. Data
 * volumes get device names from a rotating queue of eleven names. The root volume always gets
 * "/dev/sda1". Refresh throws away the local state and rebuilds status, volumes and tags from a
 * DescribeInstances response, and the volumes then carry the device names AWS reports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Amazon.EC2.Model;
using Replay.Logging;
using Filter = Amazon.EC2.Model.Filter;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// InstanceId must be set before any method that calls AWS, since every request uses it.
    /// </summary>
    public class EC2Instance : IEC2Instance
    {
        /// <summary>
        /// Eleven data-device names; at most eleven data volumes can hold distinct names at once.
        /// </summary>
        private static readonly string[] DataDeviceNames = { "xvdf", "xvdg", "xvdh", "xvdi", "xvdj", "xvdk", "xvdl", "xvdm", "xvdn", "xvdo", "xvdp" };
        private const string RootDeviceName = "/dev/sda1";
        
        private readonly IEC2Server _ec2Server;
        /// <summary>
        /// Works as a rotating cursor over DataDeviceNames, so each search for a free name starts
        /// one position after where the previous search started.
        /// </summary>
        private readonly Queue<string> _deviceNameQueue = new Queue<string>();
        /// <summary>
        /// Serialises changes to Volumes and to the device queue, so two concurrent attaches cannot
        /// pick the same device name.
        /// </summary>
        private readonly object _diskLock = new object();
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public EC2Instance(IEC2Server ec2Server)
        {
            _ec2Server = ec2Server;
            // Enqueued in reverse, so the queue starts at "xvdp" and the first data volume on a
            // fresh instance goes there, then "xvdo", and so on.
            foreach (var deviceName in DataDeviceNames.Reverse())
            {
                _deviceNameQueue.Enqueue(deviceName);
            }

            Tags = new Dictionary<string, string>();
            Volumes = new Collection<IEC2Volume>();
        }

        public string InstanceId { get; set; }

        public IEC2Server Server
        {
            get
            {
                return _ec2Server;
            }
        }

        public VirtualMachineStatus Status
        {
            get;
            set;
        }

        public IDictionary<string, string> Tags
        {
            get; 
            private set;
        }

        public Collection<IEC2Volume> Volumes
        {
            get;
           
            private set;
        }

        /// <summary>
        /// Holds _diskLock for the whole attach, including the AWS call and any polling sleeps, so
        /// other attach and detach bookkeeping on this instance waits until it finishes.
        /// </summary>
        public void AttachVolume(IEC2Volume volume, bool isRoot = false)
        {
            lock (_diskLock)
            {
                _logger.Debug("Attaching volume {0} to instance {1}", volume.VolumeId, InstanceId);

                // Compares by VolumeId only, so a different object for the same volume is also
                // rejected.
                if (Volumes.Any(v => v.VolumeId == volume.VolumeId))
                {
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EcVolumeIsAlreadyAttachedToEC2Instance, volume.VolumeId, InstanceId));
                }

                // The device queue has already rotated at this point, even if the AWS attach that
                // follows fails.
                var deviceName = GetNextVolumeDevice(isRoot);

                _logger.Debug("Attempting to attach volume {0} to device {1}", volume.VolumeId, deviceName);

                var request = new AttachVolumeRequest
                {
                    InstanceId = InstanceId,
                    Device = deviceName,
                    VolumeId = volume.VolumeId
                };

                var response = _ec2Server.AmazonClient.AttachVolume(request);

                // added in order to ensure volume was attached successfully
                var state = response.Attachment.State;
                // The response may report an in-progress state such as "attaching", so the
                // volume's state is polled until it shows attached or in-use.
                if (state != "attached" && state != "in-use")
                {
                    var attemptCount = 0;

                    var volumesRequest = new DescribeVolumesRequest { VolumeIds = new List<string> { volume.VolumeId } };
                    while (true)
                    {
                        var volumesResponse = _ec2Server.AmazonClient.DescribeVolumes(volumesRequest);
                        if (volumesResponse != null && volumesResponse.Volumes != null &&
                            volumesResponse.Volumes.Any(v => v.VolumeId == volume.VolumeId && (v.State == "attached" || v.State == "in-use")))
                        {
                            break;
                        }

                        // The count is raised before the comparison. With a limit of 3,
                        // DescribeVolumes is called four times with three sleeps in between before
                        // the TimeoutException.
                        if (++attemptCount > _ec2Server.Configuration.MaxAttachEc2VolumeAttemptCount)
                        {
                            throw new TimeoutException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CanAttachEc2VolumeToInstance, volume.VolumeId, InstanceId));
                        }

                        Thread.Sleep(_ec2Server.Configuration.MaxAttachEc2VolumeAttemptTimeout);
                    }
                }

                // Device and membership are recorded only after AWS confirms the attach, so a
                // timeout or exception leaves Volumes unchanged.
                volume.Device = deviceName;
                Volumes.Add(volume);
            }
        }

        /// <summary>
        /// Unlike attach, this holds the lock only for the lookup and the final removal; the AWS
        /// call and polling run without it.
        /// </summary>
        public void DetachVolume(string volumeId)
        {
            _logger.Debug("Detaching volume {0} from instance {1}", volumeId, InstanceId);

            IEC2Volume volume;
            lock (_diskLock)
            {
                // The volume must already be in the local list, whether from AttachVolume or from
                // Refresh; otherwise detach throws without contacting AWS.
                volume = Volumes.SingleOrDefault(v => v.VolumeId == volumeId);
            }

            if (volume == null)
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.Ec2VolumeIsnAttachedToEC2Instance, volumeId, InstanceId));
            }

            // The detach is forced, so AWS does not wait for the guest to release the volume.
            var request = new DetachVolumeRequest
            {
                InstanceId = InstanceId,
                Force = true,
                VolumeId = volume.VolumeId
            };

            var response = _ec2Server.AmazonClient.DetachVolume(request);

            // volume details - http://docs.aws.amazon.com/AWSEC2/latest/APIReference/API_DetachVolume.html
            // added in order to ensure that volume was detached/moved from machine successfully
            var state = response.Attachment.State;
            // Polls like attach, but waits for detached or available and uses the detach attempt
            // limit and sleep interval.
            if (state != "detached" && state != "available")
            {
                int attemptCount = 0;

                var volumesRequest = new DescribeVolumesRequest { VolumeIds = new List<string> { volume.VolumeId } };
                while (true)
                {
                    var volumesResponse = _ec2Server.AmazonClient.DescribeVolumes(volumesRequest);
                    if (volumesResponse != null && volumesResponse.Volumes != null &&
                        volumesResponse.Volumes.Any(v => v.VolumeId == volume.VolumeId && (v.State == "detached" || v.State == "available")))
                    {
                        break;
                    }

                    if (++attemptCount > _ec2Server.Configuration.MaxDetachEc2VolumeAttemptCount)
                    {
                        throw new TimeoutException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CanDetachEc2VolumeFromInstance, volume.VolumeId, InstanceId));
                    }

                    Thread.Sleep(_ec2Server.Configuration.MaxDetachEc2VolumeAttemptTimeout);
                }
            }

            // The device is cleared on the object the caller may still hold, and then the object
            // is removed from this instance.
            lock (_diskLock)
            {
                volume.Device = string.Empty;
                Volumes.Remove(volume);
            }
            _logger.Debug("Detaching volume {0} from instance {1} was completed successfully", volumeId, InstanceId);
        }

        /// <summary>
        /// Returns true when the tag name is new and false when an existing value was replaced; in
        /// both cases AWS is updated as well.
        /// </summary>
        public bool AddTag(string tagName, string tagValue)
        {
            if (Tags.ContainsKey(tagName))
            {
                var prevValue = Tags[tagName];
                // The local value changes before the AWS call and is put back if CreateTags
                // throws, so a failure leaves the dictionary as it was.
                Tags[tagName] = tagValue;

                var request = new CreateTagsRequest
                {
                    Resources = new List<string>(1) {InstanceId},
                    Tags = new List<Amazon.EC2.Model.Tag>(1)
                    {
                        new Amazon.EC2.Model.Tag
                        {
                            Key = tagName,
                            Value = tagValue
                        }
                    }
                };

                try
                {
                    _ec2Server.AmazonClient.CreateTags(request);
                }
                catch
                {
                    Tags[tagName] = prevValue;
                    throw;
                }
                return false;
            }

            var tag = new Amazon.EC2.Model.Tag
            {
                Key = tagName,
                Value = tagValue
            };

            var req = new CreateTagsRequest
            {
                Resources = new List<string>(1) { this.InstanceId },
                Tags = new List<Amazon.EC2.Model.Tag>(1)
                {
                    tag
                }
            };
            // For a new name AWS is written first, and the name goes into the dictionary only if
            // that call returns without throwing.
            _ec2Server.AmazonClient.CreateTags(req);

            Tags.Add(tagName, tagValue);
            return true;
        }

        /// <summary>
        /// A missing tag and a tag stored with an empty value both return an empty string.
        /// </summary>
        public string FindTag(string tagName)
        {
            if (Tags.ContainsKey(tagName))
            {
                return Tags[tagName];
            }

            return string.Empty;
        }

        /// <summary>
        /// Throws WebException when there is no response or the instance is not in any reservation.
        /// SingleOrDefault also throws if the ID appears more than once.
        /// </summary>
        public void Refresh()
        {
            var request = new DescribeInstancesRequest
            {
                InstanceIds = new List<string> { InstanceId }
            };
            var response = _ec2Server.AmazonClient.DescribeInstances(request);

            if (response == null)
            {
                throw new WebException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CouldNotRetrieveInformationFromEC2AboutInstance, InstanceId));
            }

            var instance = response.Reservations
                .SelectMany(res => res.Instances)
                .SingleOrDefault(i => i.InstanceId == InstanceId);

            if (instance == null)
            {
                throw new WebException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CanGetInformationFromEc2AboutInstance, InstanceId));
            }

            // Each step replaces its part of the local state: status, then the Volumes list, then
            // the Tags dictionary.
            RefreshInstanceState(instance);
            RefreshInstanceVolumes(instance);
            RefreshInstanceTags(instance);
        }

        /// <summary>
        /// Maps EC2 state names to VirtualMachineStatus.
        /// </summary>
        private void RefreshInstanceState(Amazon.EC2.Model.Instance instance)
        {
            switch (instance.State.Name)
            {
                case "pending":
                    Status = VirtualMachineStatus.Starting;
                    break;

                case "running":
                    Status = VirtualMachineStatus.Running;
                    break;

                // Both "shutting-down" and "stopping" map to Stopping, so callers cannot tell
                // termination from stop until the final state arrives.
                case "shutting-down":
                    Status = VirtualMachineStatus.Stopping;
                    break;

                // returned, if user shutdown instance inside windows
                case "terminated":
                    Status = VirtualMachineStatus.Terminated;
                    break;

                // returned, if user called server shutdown via watchman
                // we always use terminate instead of stop because it is client's choice to save or not to save machine's state
                case "stopping":
                    Status = VirtualMachineStatus.Stopping;
                    break;
                    
                case "stopped":
                    Status = VirtualMachineStatus.Stopped;
                    break;

                // Any other state name gives Unknown rather than an exception.
                default:
                    Status = VirtualMachineStatus.Unknown;
                    break;
            }
        }

        /// <summary>
        /// Clears and rebuilds Volumes from AWS, replacing earlier IEC2Volume objects with new
        /// EC2Volume objects.
        /// </summary>
        private void RefreshInstanceVolumes(Amazon.EC2.Model.Instance instance)
        {
            Volumes.Clear();

            // An instance with no block device mappings ends up with an empty list, and no
            // DescribeVolumes call is made.
            if (instance.BlockDeviceMappings.Count == 0)
            {
                return;
            }

            var awsRequest = new DescribeVolumesRequest();
            foreach (var bdm in instance.BlockDeviceMappings)
            {
                // All mapped volume IDs go into one DescribeVolumes request; each mapping is read
                // through its Ebs entry.
                awsRequest.VolumeIds.Add(bdm.Ebs.VolumeId);
            }
            var awsResponse = _ec2Server.AmazonClient.DescribeVolumes(awsRequest);

            foreach (var volume in awsResponse.Volumes)
            {
                var newVolume = new EC2Volume(this._ec2Server)
                {
                    VolumeId = volume.VolumeId,
                    TotalSizeInGB = Convert.ToInt32(volume.Size, CultureInfo.InvariantCulture),
                    Device = volume.Attachments.Count > 0 ? volume.Attachments[0].Device : string.Empty
                };
                Volumes.Add(newVolume);
            }
        }

        /// <summary>
        /// Clears and refills Tags from the instance; if a key repeats, the last value read is
        /// kept.
        /// </summary>
        private void RefreshInstanceTags(Amazon.EC2.Model.Instance instance)
        {
            Tags.Clear();

            foreach (var tag in instance.Tags)
            {
                if (Tags.ContainsKey(tag.Key))
                {
                    Tags[tag.Key] = tag.Value;
                }
                else
                {
                    Tags.Add(tag.Key, tag.Value);
                }
            }
        }

        /// <summary>
        /// Returns "/dev/sda1" for the root volume. For a data volume it tries queue names in
        /// rotation order and returns the first one that no entry in Volumes uses.
        /// </summary>
        private string GetNextVolumeDevice(bool isRoot)
        {
            if (isRoot)
            {
                // Only one volume may carry the root device name; a second root attach throws
                // before any AWS call.
                if (Volumes.Any(v => v.Device == RootDeviceName))
                {
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CanAttach2ndRootVolumeToInstance, InstanceId));
                }

                return RootDeviceName;
            }

            // The starting name is rotated to the back immediately, which moves the cursor forward
            // for the next call.
            var deviceName = _deviceNameQueue.Dequeue();
            _deviceNameQueue.Enqueue(deviceName);

            var realDeviceName = string.Empty;
            // realDeviceName starts empty, so the first pass takes the starting name. Each taken
            // name rotates in the next one. For example, starting at "xvdo" with "xvdo" in use,
            // the next name checked is "xvdn". The loop ends when the starting name comes round
            // again.
            while (realDeviceName != deviceName)
            {
                if (String.IsNullOrEmpty(realDeviceName))
                {
                    realDeviceName = deviceName;
                }

                _logger.Debug("Evaluating availability of device {0}", realDeviceName);
                if (!Volumes.Any(v => v.Device == realDeviceName))
                {
                    return realDeviceName;
                }

                realDeviceName = _deviceNameQueue.Dequeue();
                _deviceNameQueue.Enqueue(realDeviceName);
            }

            // Reached only after all eleven names have been checked and each is in use.
            throw new InvalidOperationException(
                SafeFormatter.Format(VirtualizationLocalization.Culture, 
                VirtualizationLocalization.CantAttachDataVolumeCauseNoFreeDevice, InstanceId));
        } 
    }
}
