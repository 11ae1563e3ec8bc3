/*
 * Wraps an EC2 client for one availability zone and turns instance, volume, security group and key
 * pair calls into blocking operations. Create, start, stop and terminate each send one request and
 * then poll through WaitForInstanceCondition, which refreshes an EC2Instance until its status
 * matches or the configured attempt count runs out. Instances found or created go into a shared
 * cache keyed by ID. Every insert replaces that cache with a new copy under a lock, so
 * FindInstanceById can answer later lookups without calling EC2. Volume creation polls
 * DescribeVolumes the same way, and security group listing flattens groups into one entry per VPC
 * subnet in a zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Amazon.Runtime;
using Amazon.EC2;
using Amazon.EC2.Model;
using Replay.Common.Contracts.Virtualization.EC2;
using Replay.Common.Contracts.Virtualization;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public class EC2Server : IEC2Server
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IAmazonEC2 _ec2;
        private readonly IEC2ImageIdRetriever _imageIdRetriever;
        private readonly Ec2ApiConfiguration _configuration;
        /// <summary>
        /// Marker used as the Id of the no-VPC entry that DescribeSecurityGroups yields.
        /// CreateInstance treats the same value like an empty VPC ID and then sets no SubnetId.
        /// </summary>
        private const string NoVpcKey = "000000";
        /// <summary>
        /// Availability zone given by the factory. Every instance placement and every new volume
        /// uses it, while DescribeSecurityGroups takes its zone as an argument instead.
        /// </summary>
        private readonly string _currentZone;

        /// <summary>
        /// Copy-on-write cache keyed by instance ID. Inserts build a new dictionary under
        /// _instancesCacheLock and swap the field, and no member of this class removes entries.
        /// </summary>
        private Dictionary<string, IEC2Instance> _instancesCache;
        private readonly object _instancesCacheLock = new object();

        public EC2Server(IAmazonEC2 ec2, string currentZone, Ec2ApiConfiguration configuration)
        {
            // SDK v4 leaves request and response collections null unless asked; this code adds to
            // and reads them as v3 made them, empty.
            Amazon.AWSConfigs.InitializeCollections = true;
            // The setting is a process-wide static, so it also applies to every other SDK client
            // in the process, not just this one.
            _ec2 = ec2;
            _configuration = configuration;
            _imageIdRetriever = new EC2ImageIdRetriever(this);
            _instancesCache = new Dictionary<string, IEC2Instance>();
            _currentZone = currentZone;
        }

        public IAmazonEC2 AmazonClient
        {
            get { return _ec2; }
        }

        public Ec2ApiConfiguration Configuration
        {
            get { return _configuration; }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
                Justification = "Amazon's API has a lot of disparate types")]
        public IEC2Instance CreateInstance(CreateInstanceRequest createInstanceRequest, IEC2VirtualMachineLocation location, byte[] agentUserData)
        {
            _logger.Debug("Creating a new instance {0} ({1}) using image {2}",
                location.Name, createInstanceRequest.InstanceType, createInstanceRequest.ImageId);
            _logger.Debug("Term protect: {0}, User data: {1}, subnet: {2}",
                location.EnableTerminationProtection, location.CopyUserData, location.VirtualPrivateCloudId);

            // The instance is placed in this server's zone. ShutdownBehavior decides whether a
            // shutdown started inside the instance stops or terminates it, and
            // DisableApiTermination blocks API termination while protection is on.
            var runInstancesRequest = new RunInstancesRequest
            {
                InstanceType = InstanceType.FindValue(createInstanceRequest.InstanceType),
                ImageId = createInstanceRequest.ImageId,
                DisableApiTermination = location.EnableTerminationProtection,
                InstanceInitiatedShutdownBehavior = location.TerminateOnShutdown ? ShutdownBehavior.Terminate : ShutdownBehavior.Stop,
                Monitoring = location.EnableCloudwatch,
                Placement = new Placement()
                {
                    AvailabilityZone = _currentZone
                },
                KeyName = createInstanceRequest.KeyPairName
            };

            // EC2 expects user data in base64. It is sent only when the location asks for copying
            // and there are bytes, so a null or empty array leaves UserData unset.
            if (location.CopyUserData && agentUserData != null && agentUserData.Length > 0)
            {
                runInstancesRequest.UserData = Convert.ToBase64String(agentUserData);
            }

            // A null, empty or NoVpcKey value launches without a subnet; any other value is passed
            // as the subnet ID.
            if (!String.IsNullOrEmpty(location.VirtualPrivateCloudId) &&
                location.VirtualPrivateCloudId != NoVpcKey)
            {
                runInstancesRequest.SubnetId = location.VirtualPrivateCloudId;
            }
            // Security group IDs are appended to the request's list, which already exists because
            // InitializeCollections is set in the constructor.
            if (location.SecurityGroupIds != null) {
                foreach (var sid in location.SecurityGroupIds) {
                    runInstancesRequest.SecurityGroupIds.Add(sid);
                }
            }

            // Exactly one instance is launched, so the reservation is expected to hold a single
            // instance.
            runInstancesRequest.MinCount = 1;
            runInstancesRequest.MaxCount = 1;

            // Only non-root volumes use a device index. A root volume maps to /dev/sda1, and the
            // rest get NextDevice(0), NextDevice(1) and so on. For example, root, data, data gives
            // /dev/sda1, /dev/xvdp, /dev/xvdo. A tenth non-root volume makes NextDevice throw
            // before RunInstances is called.
            int deviceId = 0;
            foreach(var volume in createInstanceRequest.VolumeRequests)
            {
                // Each mapping asks for a new EBS volume of the requested size, which EC2 deletes
                // together with the instance on termination.
                var blockDeviceMapping = new BlockDeviceMapping()
                {
                    DeviceName = volume.IsRootVolume ? "/dev/sda1" : NextDevice(deviceId++),
                    Ebs = new EbsBlockDevice()
                    {
                        DeleteOnTermination = true, 
                        VolumeSize = volume.TotalSizeInGB, 
                    },
                };
                runInstancesRequest.BlockDeviceMappings.Add(blockDeviceMapping);
            }

            var runInstancesResponse = _ec2.RunInstances(runInstancesRequest);
            // The first instance of the reservation is wrapped and tagged with the requested name.
            // Select is lazy, so the tag is written only when FirstOrDefault pulls that one
            // element.
            var instance = runInstancesResponse.Reservation.Instances.Select(newinstance =>
            {
                var x = new EC2Instance(this) {InstanceId = newinstance.InstanceId};
                x.AddTag("Name", createInstanceRequest.Name);
                return x;
            }).FirstOrDefault();

            // Refresh is retried whenever it fails with AmazonEC2Exception right after launch.
            // With MaxAttachEc2VolumeAttemptCount 3 it makes up to four calls, with three sleeps
            // of MaxAttachEc2VolumeAttemptTimeout between them, before the last exception is
            // rethrown.
            int attempt = 0;

            while (true)
            {
                try
                {
                    instance.Refresh();
                    break;
                }
                catch (AmazonEC2Exception)
                {
                    attempt++;
                    if (attempt > Configuration.MaxAttachEc2VolumeAttemptCount)
                    {
                        throw;
                    }

                    Thread.Sleep(Configuration.MaxAttachEc2VolumeAttemptTimeout);
                }
            }

            // The new instance is cached before the wait, so a FindInstanceById call made during
            // the wait already gets this object.
            lock (_instancesCacheLock)
            {
                if (!_instancesCache.ContainsKey(instance.InstanceId))
                {
                    _instancesCache = new Dictionary<string, IEC2Instance>(_instancesCache)
                        {
                            {instance.InstanceId, instance}
                        };
                }
            }

            // A TimeoutException here leaves the launched instance running on EC2 and still
            // present in the cache.
            WaitForInstanceCondition(instance, x => x.Status == VirtualMachineStatus.Running);

            return instance;
        }

        public void StartInstance(string instanceId)
        {
            _logger.Debug("Starting instance Id {0}", instanceId);
            _ec2.StartInstances(new StartInstancesRequest
            {
                InstanceIds = new List<string>
                {
                    instanceId
                }
            });

            // A fresh EC2Instance is built for polling instead of taking the cached one, and it is
            // not added to the cache.
            var instance = new EC2Instance(this) {InstanceId = instanceId};

            WaitForInstanceCondition(instance, x => x.Status == VirtualMachineStatus.Running);
        }

        public void StopInstance(string instanceId)
        {
            _logger.Debug("Stopping instance Id {0}", instanceId);
            _ec2.StopInstances(new StopInstancesRequest
            {
                InstanceIds = new List<string>
                {
                    instanceId
                }
            });

            var instance = new EC2Instance(this) { InstanceId = instanceId };
            
            WaitForInstanceCondition(instance, x => x.Status == VirtualMachineStatus.Stopped);
        }

        public void TerminateInstance(string instanceId)
        {
            _logger.Debug("Terminating instance Id {0}", instanceId);
            _ec2.TerminateInstances(new TerminateInstancesRequest
            {
                InstanceIds = new List<string>
                {
                    instanceId
                }
            });

            // Polling for Terminated uses the same loop as start and stop, and any cached entry
            // for this ID is left in place.
            var instance = new EC2Instance(this) { InstanceId = instanceId };

            WaitForInstanceCondition(instance, x => x.Status == VirtualMachineStatus.Terminated);
        }

        public IEC2Volume CreateVolume(int sizeGB)
        {
            _logger.Debug("Creating volume with size {0} GB inside zone {1}", sizeGB, _currentZone);
            // The volume is created in this server's zone, the same zone CreateInstance places
            // instances in.
            var response = _ec2.CreateVolume(new CreateVolumeRequest
            {
                AvailabilityZone = _currentZone,
                Size = sizeGB
            });

            var v = response.Volume;
            // A volume that is already available skips polling. Otherwise DescribeVolumes is
            // polled for the ID until it reports available. count is raised before the check, so
            // with MaxAttachEc2VolumeAttemptCount 3 there are at most four polls and three sleeps
            // before the TimeoutException.
            if (v.State != VolumeState.FindValue("available")) {
                int count = 0;
                var volumesRequest = new DescribeVolumesRequest() {
                    VolumeIds = new List<string>() {
                        v.VolumeId
                    }
                };
                while (true) {
                    var volumesResponse = _ec2.DescribeVolumes(volumesRequest);  
                    // A null response or volume list counts as not yet available and uses up an
                    // attempt.
                    if (volumesResponse != null && volumesResponse.Volumes != null && volumesResponse.Volumes.Any(
                         (x) => x.VolumeId == v.VolumeId && x.State == VolumeState.FindValue("available"))) {
                        break;
                    }
                    if (++count > Configuration.MaxAttachEc2VolumeAttemptCount) {
                        throw new TimeoutException(
                                SafeFormatter.Format(VirtualizationLocalization.Culture,
                                        VirtualizationLocalization.Ec2VolumeIsNotAvailable,
                                        v.VolumeId));
                    }
                    Thread.Sleep(Configuration.MaxAttachEc2VolumeAttemptTimeout);
                }
            }

            // The size comes from the create response, and a missing Size becomes 0. Device stays
            // unset.
            return new EC2Volume(this) {
                VolumeId = response.Volume.VolumeId,
                TotalSizeInGB = response.Volume.Size.GetValueOrDefault(),
            };
        }

        public void DeleteVolume(IEC2Volume volume)
        {
            _logger.Debug("Deleting volume {0} inside zone {1}", volume.VolumeId, _currentZone);
            // Returns once the request is accepted, with no wait for the volume to disappear.
            _ec2.DeleteVolume(new DeleteVolumeRequest
            {
                VolumeId = volume.VolumeId
            });
        }

        public IEnumerable<IEC2Instance> FindInstancesByName(string instanceName)
        {
            _logger.Debug("Searching for EC2 instances of name {0}", instanceName);

            // Matches on the Name tag, the tag CreateInstance writes through AddTag.
            var filters = new List<Filter>
            {
                new Filter
                {
                    Name = "tag:Name",
                    Values = new List<string> { instanceName }
                }
            };

            // Returns null rather than an empty sequence when nothing matches (see
            // FindInstancesByFilter).
            return FindInstancesByFilter(filters);
        }

        public IEC2Instance FindInstanceById(string instanceId)
        {
            _logger.Debug("Searching for EC2 instance with ID {0}", instanceId);

            // A cached instance is returned as it is, with no call to EC2 and no Refresh here.
            lock (_instancesCacheLock)
            {
                if (_instancesCache.ContainsKey(instanceId))
                {
                    return _instancesCache[instanceId];
                }
            }
            var response = _ec2.DescribeInstances( new DescribeInstancesRequest
            {
                InstanceIds = new List<string>
                {
                    instanceId
                }
            });

            // No reservations means the ID matched nothing.
            if (!response.Reservations.Any())
            {
                return null;
            }

            // Scans the reservations for the exact ID and returns the first hit, refreshed and
            // cached. The cache check is repeated under the lock because another thread may have
            // stored the ID since the first check. In that case the stored object is kept, and
            // this call still returns its own new one.
            foreach (var reservation in response.Reservations)
            {
                if (!reservation.Instances.Any())
                {
                    continue;
                }
                var instance = reservation.Instances.FirstOrDefault(x => x.InstanceId == instanceId);
                if (instance == null)
                {
                    continue;
                }
                var result = new EC2Instance(this) { InstanceId = instance.InstanceId };
                result.Refresh();
                lock (_instancesCacheLock)
                {
                    if (!_instancesCache.ContainsKey(instanceId))
                    {
                        _instancesCache = new Dictionary<string, IEC2Instance>(_instancesCache)
                        {
                            {instance.InstanceId, result}
                        };
                    }
                }
                return result;
            }

            return null;
        }

        /// <summary>
        /// An empty filter list asks for every instance DescribeInstances returns for this client,
        /// and the result is null when there are none.
        /// </summary>
        public IEnumerable<IEC2Instance> FindAll()
        {
            return FindInstancesByFilter(new List<Filter>());
        }

        /// <summary>
        /// Yields lazily, so the EC2 calls run only as the result is enumerated, and each new
        /// enumeration repeats them.
        /// </summary>
        public IEnumerable<Ec2VpcInfo> DescribeSecurityGroups(string zone, string groupName) {
            var request = new DescribeSecurityGroupsRequest {
                GroupNames = new List<string>() { groupName },
            };
            var response = _ec2.DescribeSecurityGroups(request);

            if (response != null && response.SecurityGroups != null) {
                // Groups are split by VpcId. Groups without a VPC form one entry with Id NoVpcKey
                // and the localized no-VPC name. For a VPC, each of its subnets in the given zone
                // yields an entry whose Id is the subnet ID and whose name is the subnet CIDR
                // followed by the GetVpcName text. Every such entry carries all of that VPC's
                // groups. For example, a VPC with one subnet in each of two zones yields one entry
                // for either zone.
                foreach (var group in response.SecurityGroups.GroupBy(sg => sg.VpcId)) {
                    if (String.IsNullOrEmpty(group.Key)) {
                        var vpc = new Ec2VpcInfo {
                            Id = String.IsNullOrEmpty(group.Key) ? NoVpcKey : @group.Key,
                            Name = GetVpcName(@group.Key),
                        };
                        foreach (var securityGroup in group) {
                            vpc.SecurityGroups.Add(new Ec2SecurityGroup {
                                Id = securityGroup.GroupId,
                                Name = securityGroup.GroupName,
                            });
                        }
                        yield return vpc;
                    } else {
                        var subnetrequest = new DescribeSubnetsRequest {
                            Filters = new List<Filter>(1) {
                                new Filter {
                                    Name = "vpcId",
                                    Values = new List<string>(1) {
                                        @group.Key
                                    }
                                }
                            }
                        };
                        // One DescribeSubnets call is made per VPC, plus one DescribeVpcs call
                        // from GetVpcName for every subnet in the zone.
                        var subnetresponse = _ec2.DescribeSubnets(subnetrequest);
                        foreach (Subnet sub in subnetresponse.Subnets) {
                            if (sub.AvailabilityZone == zone) {
                                var vpc = new Ec2VpcInfo {
                                    Id = sub.SubnetId,
                                    Name = String.Format(CultureInfo.InvariantCulture, "{0} ({1})", sub.CidrBlock, GetVpcName(@group.Key)),
                                };
                                foreach (var securityGroup in @group) {
                                    vpc.SecurityGroups.Add(new Ec2SecurityGroup {
                                        Id = securityGroup.GroupId,
                                        Name = securityGroup.GroupName,
                                    });
                                }
                                yield return vpc;
                            }
                        }
                    }
                }
            }
        }

        public string FindImageId(string previousAmiId, VirtualMachineArchitecture architecture, VirtualMachineOperatingSystem operatingSystem)
        {
            return _imageIdRetriever.GetImageId(previousAmiId, architecture, operatingSystem);
        }

        /// <summary>
        /// Lists every key pair and compares names exactly and case-sensitively. A null response or
        /// key list gives false.
        /// </summary>
        public bool IsKeyExist(string keyPairName)
        {
            var response = _ec2.DescribeKeyPairs(new DescribeKeyPairsRequest());
            if (response != null && response.KeyPairs != null)
            {
                return response.KeyPairs.Any(x => x.KeyName == keyPairName);
            }
            return false;
        }

        public void ImportKey(string keyPairName, string encodedPublicKey)
        {
            // The public key text is sent as the key material. Success is only logged, and a
            // failed import surfaces as an exception from ImportKeyPair.
            var request = new ImportKeyPairRequest(keyPairName, encodedPublicKey);
            var response = _ec2.ImportKeyPair(request);
            if (response != null)
            {
                _logger.Debug("Imported key '{0}' with fingerprint '{1}' successfully", response.KeyName, response.KeyFingerprint);
            }
        }

        /// <summary>
        /// Maps indexes 0 to 8 onto letters counting down from p: 0 gives /dev/xvdp, 1 gives
        /// /dev/xvdo and 8 gives /dev/xvdh. Values above 8 throw ArgumentException, and the message
        /// reports the limit 8 and the value given.
        /// </summary>
        protected static string NextDevice(int id)
        {
            if (id > 8)
            {
                throw new ArgumentException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture,
                            VirtualizationLocalization.NumberOfDrivesSpecifiedExceedsMaxValue, 8, id),
                    "id");
            }
            return string.Format(CultureInfo.InvariantCulture, "/dev/xvd{0}", (char)('p' - id));
        }

        /// <summary>
        /// Refreshes every returned instance one by one, so the call costs one DescribeInstances
        /// plus one Refresh per instance. Each result goes into the returned list. The cache gains
        /// only IDs it did not have, and older objects already there are kept. An empty reservation
        /// list returns null, not an empty list.
        /// </summary>
        private IEnumerable<IEC2Instance> FindInstancesByFilter(List<Filter> filter)
        {
            var response = _ec2.DescribeInstances(new DescribeInstancesRequest
            {
                Filters = filter
            });

            if (!response.Reservations.Any())
            {
                return null;
            }

            var instances = new List<IEC2Instance>();
            foreach (var reservation in response.Reservations)
            {
                if (!reservation.Instances.Any())
                {
                    continue;
                }

                foreach (var instance in reservation.Instances)
                {
                    var result = new EC2Instance(this) { InstanceId = instance.InstanceId };
                    result.Refresh();

                    instances.Add(result);

                    lock (_instancesCacheLock)
                    {
                        if (!_instancesCache.ContainsKey(instance.InstanceId))
                        {
                            _instancesCache = new Dictionary<string, IEC2Instance>(_instancesCache)
                            {
                                {instance.InstanceId, result}
                            };
                        }
                    }
                }
            }

            return instances;
        }

        /// <summary>
        /// Checks the condition before each sleep, so a condition that already holds returns at
        /// once with no refresh. attempt is compared before it is raised, so with
        /// InstanceReadyAttemptsCount 2 the loop sleeps and refreshes three times and throws
        /// TimeoutException on the fourth false check.
        /// </summary>
        private void WaitForInstanceCondition(EC2Instance instance, Func<EC2Instance, bool> waitCondition)
        {
            var attempt = 0;
            while (!waitCondition(instance))
            {
                if (attempt > Configuration.InstanceReadyAttemptsCount)
                {
                    throw new TimeoutException(VirtualizationLocalization.TimeoutReachedWhileWaitingNewAmazonUnstanceState);
                }

                _logger.Debug("Sleep timeout: {0}", Configuration.InstanceReadyWaitTimeout);
                Thread.Sleep(Configuration.InstanceReadyWaitTimeout);

                instance.Refresh();

                attempt++;
            }
        }

        private string GetVpcName(string vpcId)
        {
            if (string.IsNullOrEmpty(vpcId))
            {
                return VirtualizationLocalization.NoVpc;
            }

            var request = new DescribeVpcsRequest
            {
                VpcIds = new List<string>(1)
                {
                    vpcId
                }
            };
            var response = _ec2.DescribeVpcs(request);
            if (response != null && response.Vpcs != null)
            {
                var vpc = response.Vpcs.FirstOrDefault(v => v.VpcId == vpcId);
                if (vpc != null)
                {
                    return string.Format(CultureInfo.InvariantCulture, "{0}({1})", vpcId, vpc.CidrBlock);
                }
            }

            return string.Format(CultureInfo.InvariantCulture, "{0}({1})", vpcId, "<unknown>");
        }
    }
}
