/*
 * Exercises EC2Server, EC2Instance, EC2Volume, EC2ImageIdRetriever and EC2ServerFactory against a
 * mocked IAmazonEC2. The fake DescribeInstances always returns the one shared Instance, advancing
 * its state from a queue on each call. The fake DescribeVolumes reports each requested volume with
 * the state held in a dictionary, so tests script what polling sees by editing these between
 * calls. The tests cover launching and tagging an instance, attaching and detaching volumes by
 * device, refreshing an instance, creating volumes, falling back to another image, region
 * endpoints and grouping security groups by subnet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Amazon.EC2;
using Amazon.EC2.Model;
using Moq;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata.EC2;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.EC2Api;
using Xunit;

namespace Replay.Common.Implementation.Tests.EC2
{
    // The EC2 wrapper over a fake EC2 (no endpoint is contacted), with no waits between polls.
    public class Ec2ApiTests
    {
        private readonly Mock<IAmazonEC2> _ec2 = new Mock<IAmazonEC2>();
        private readonly EC2Server _server;
        private readonly Dictionary<string, string> _volumeStates = new Dictionary<string, string>();
        private readonly Queue<string> _instanceStates = new Queue<string>();
        private Instance _instance;

        public Ec2ApiTests()
        {
            // The server asks the SDK for empty collections, so the models are made after it.
            _server = new EC2Server(_ec2.Object, "us-east-1a", new Ec2ApiConfiguration(3, 0, 3, 0, 3, 0));
            // The DescribeInstances fake reads this field on every call, so replacing it, as the
            // attach test does, changes what later calls return.
            _instance = new Instance { InstanceId = "i-1" };
            _ec2.Setup(e => e.DescribeInstances(It.IsAny<DescribeInstancesRequest>())).Returns(() =>
            {
                // Once the queue is empty, the last state is kept.
                if (_instanceStates.Count > 0)
                {
                    _instance.State = new InstanceState { Name = _instanceStates.Dequeue() };
                }

                return new DescribeInstancesResponse { Reservations = { new Reservation { Instances = { _instance } } } };
            });
            // A volume ID missing from _volumeStates makes the fake throw KeyNotFoundException.
            // Every volume reports a size of 8 and an attachment on /dev/sda1.
            _ec2.Setup(e => e.DescribeVolumes(It.IsAny<DescribeVolumesRequest>())).Returns((DescribeVolumesRequest r) => new DescribeVolumesResponse
            {
                Volumes = r.VolumeIds.Select(id => new Volume
                {
                    VolumeId = id, Size = 8, State = _volumeStates[id], Attachments = { new VolumeAttachment { Device = "/dev/sda1" } }
                }).ToList()
            });
        }

        [Fact]
        public void LaunchesATaggedInstanceInTheZoneAndWaitsUntilItRuns()
        {
            RunInstancesRequest run = null;
            _ec2.Setup(e => e.RunInstances(It.IsAny<RunInstancesRequest>())).Callback((RunInstancesRequest r) => run = r)
                .Returns(new RunInstancesResponse { Reservation = new Reservation { Instances = { new Instance { InstanceId = "i-1" } } } });
            // The first DescribeInstances call sees pending and the second sees running.
            _instanceStates.Enqueue("pending");
            _instanceStates.Enqueue("running");
            var location = new EC2VirtualMachineLocation("AKIA", "subnet-1", true, true, false, true, "web") { SecurityGroupIds = new[] { "sg-1" } };
            var request = new CreateInstanceRequest { Name = "standby", ImageId = "ami-1", InstanceType = "t2.micro", KeyPairName = "key" };
            request.VolumeRequests.Add(new VirtualMachineVolumeRequest { IsRootVolume = true, TotalSizeInGB = 30 });
            request.VolumeRequests.Add(new VirtualMachineVolumeRequest { TotalSizeInGB = 10 });

            // User data bytes 1, 2, 3 reach the request as their base64 text AQID.
            IEC2Instance instance = _server.CreateInstance(request, location, new byte[] { 1, 2, 3 });

            Assert.Equal(VirtualMachineStatus.Running, instance.Status);
            Assert.Equal(new object[] { InstanceType.T2Micro, "ami-1", "key", "us-east-1a", "subnet-1", "sg-1", true, ShutdownBehavior.Stop, true, "AQID" },
                new object[] { run.InstanceType, run.ImageId, run.KeyName, run.Placement.AvailabilityZone, run.SubnetId, run.SecurityGroupIds.Single(),
                    run.DisableApiTermination, run.InstanceInitiatedShutdownBehavior, run.Monitoring, run.UserData });
            // The root volume takes /dev/sda1 and the other takes /dev/xvdp, with sizes kept in
            // request order.
            Assert.Equal(new[] { "/dev/sda1", "/dev/xvdp" }, run.BlockDeviceMappings.Select(m => m.DeviceName));
            Assert.Equal(new int?[] { 30, 10 }, run.BlockDeviceMappings.Select(m => m.Ebs.VolumeSize));
            _ec2.Verify(e => e.CreateTags(It.Is<CreateTagsRequest>(t => t.Resources.Single() == "i-1" && t.Tags.Single().Key == "Name" && t.Tags.Single().Value == "standby")));
            // The instance is registered with the server, so a lookup by ID returns the same
            // object.
            Assert.Same(instance, _server.FindInstanceById("i-1"));
        }

        [Fact]
        public void AttachesVolumesOnFreeDevicesAndReadsStateVolumesAndTagsBack()
        {
            // Attach and detach only report attaching or detaching; the final state comes from the
            // DescribeVolumes fake.
            _ec2.Setup(e => e.AttachVolume(It.IsAny<AttachVolumeRequest>())).Returns(new AttachVolumeResponse { Attachment = new VolumeAttachment { State = "attaching" } });
            _ec2.Setup(e => e.DetachVolume(It.IsAny<DetachVolumeRequest>())).Returns(new DetachVolumeResponse { Attachment = new VolumeAttachment { State = "detaching" } });
            var instance = new EC2Instance(_server) { InstanceId = "i-1" };
            var volumes = new[] { "vol-1", "vol-2", "vol-3" }.Select(id => new EC2Volume(_server) { VolumeId = id }).ToList();
            volumes.ForEach(v => _volumeStates[v.VolumeId] = "in-use");

            instance.AttachVolume(volumes[0]);
            instance.AttachVolume(volumes[1]);
            instance.AttachVolume(volumes[2], true);
            // Non-root volumes take xvdp first and then xvdo, while the root flag gives /dev/sda1.
            Assert.Equal(new[] { "xvdp", "xvdo", "/dev/sda1" }, instance.Volumes.Select(v => v.Device));
            // vol-1 is already attached, so a second attach throws.
            Assert.Throws<InvalidOperationException>(() => instance.AttachVolume(volumes[0]));

            // vol-1 reads back as available for the detach; afterward only vol-2 and vol-3 remain
            // attached.
            _volumeStates["vol-1"] = "available";
            instance.DetachVolume("vol-1");
            Assert.Equal(new[] { "vol-2", "vol-3" }, instance.Volumes.Select(v => v.VolumeId));
            // Detaching a volume that is no longer on the instance throws.
            Assert.Throws<InvalidOperationException>(() => instance.DetachVolume("vol-1"));
            _volumeStates["vol-1"] = "creating";
            // With vol-1 stuck in creating, the attach gives up with a TimeoutException instead of
            // returning.
            Assert.Throws<TimeoutException>(() => instance.AttachVolume(volumes[0]));
            // Counts every DescribeVolumes call that named only vol-1, across the two attaches and
            // the detach of that volume above.
            _ec2.Verify(e => e.DescribeVolumes(It.Is<DescribeVolumesRequest>(r => r.VolumeIds.Single() == "vol-1")), Times.Exactly(2 + 4));

            // Replaces what the fake returns with a stopping instance that has a Name tag and one
            // EBS mapping. Refresh reads these into the status, tags and volumes.
            _instance = new Instance
            {
                InstanceId = "i-1", State = new InstanceState { Name = "stopping" }, Tags = { new Tag { Key = "Name", Value = "web" } },
                BlockDeviceMappings = { new InstanceBlockDeviceMapping { DeviceName = "/dev/sda1", Ebs = new EbsInstanceBlockDevice { VolumeId = "vol-9" } } }
            };
            _volumeStates["vol-9"] = "in-use";
            instance.Refresh();
            Assert.Equal(VirtualMachineStatus.Stopping, instance.Status);
            Assert.Equal("web", instance.FindTag("Name"));
            // The size 8 comes from the DescribeVolumes fake, and the earlier attachments give way
            // to vol-9 alone.
            Assert.Equal(new object[] { "vol-9", 8, "/dev/sda1" }, new object[] { instance.Volumes.Single().VolumeId, instance.Volumes.Single().TotalSizeInGB, instance.Volumes.Single().Device });
        }

        [Fact]
        public void MakesVolumesAndPicksImagesRegionsAndSubnets()
        {
            // Matches only a 2 GiB request in the server's zone. The volume starts as creating,
            // and _volumeStates reports it as available.
            _ec2.Setup(e => e.CreateVolume(It.Is<CreateVolumeRequest>(r => r.Size == 2 && r.AvailabilityZone == "us-east-1a")))
                .Returns(new CreateVolumeResponse { Volume = new Volume { VolumeId = "vol-5", Size = 2, State = "creating" } });
            _volumeStates["vol-5"] = "available";
            IEC2Volume volume = _server.CreateVolume(2);
            Assert.Equal(new object[] { "vol-5", 2 }, new object[] { volume.VolumeId, volume.TotalSizeInGB });

            // The previous image is gone: the first of Amazon's own for the architecture is taken, then kept.
            _ec2.Setup(e => e.DescribeAvailabilityZones(It.IsAny<DescribeAvailabilityZonesRequest>()))
                .Returns(new DescribeAvailabilityZonesResponse { AvailabilityZones = { new AvailabilityZone { RegionName = "us-east-1" } } });
            _ec2.Setup(e => e.DescribeImages(It.IsAny<DescribeImagesRequest>())).Returns((DescribeImagesRequest r) => new DescribeImagesResponse
            {
                Images = r.Owners != null && r.Owners.Contains("amazon") && r.Filters.Any(f => f.Name == "architecture" && f.Values.Single() == "x86_64")
                    ? new List<Image> { new Image { ImageId = "ami-new" }, new Image { ImageId = "ami-other" } }
                    : new List<Image>()
            });
            // ami-old is not found, so the first Amazon-owned x86_64 image, ami-new, is chosen.
            Assert.Equal("ami-new", _server.FindImageId("ami-old", VirtualMachineArchitecture.x86_64, VirtualMachineOperatingSystem.Windows2012R2));
            Assert.Equal("ami-new", _server.FindImageId("ami-new", VirtualMachineArchitecture.x86_64, VirtualMachineOperatingSystem.Windows2012R2));
            // Both lookups together made only two DescribeImages calls.
            _ec2.Verify(e => e.DescribeImages(It.IsAny<DescribeImagesRequest>()), Times.Exactly(2));
            // The fake returns no i386 image, so the lookup yields null.
            Assert.Null(_server.FindImageId("ami-old", VirtualMachineArchitecture.i386, VirtualMachineOperatingSystem.Windows2003R2));

            Assert.Equal("https://ec2.us-west-2.amazonaws.com", EC2ImageIdRetriever.GetImageRegionUri(EC2Region.USWest, "us-west-2b"));
            // An unknown region with no zone falls back to the global endpoint.
            Assert.Equal("https://ec2.amazonaws.com", EC2ImageIdRetriever.GetImageRegionUri(EC2Region.Unknown, null));
            IEC2Server server = new EC2ServerFactory(new Ec2ApiConfiguration()).Create(
                new EC2BasicLocation { Region = EC2Region.EUWest1, Zone = "eu-west-1c" }, new AmazonCredentials { AccountName = "AKIA", AccountKey = "secret" });
            // The client's service URL follows the location's region, eu-west-1.
            Assert.StartsWith("https://ec2.eu-west-1.amazonaws.com", server.AmazonClient.Config.ServiceURL);

            // Groups outside a VPC are one choice; a VPC's groups come with each of its subnets in the zone.
            _ec2.Setup(e => e.DescribeSecurityGroups(It.IsAny<DescribeSecurityGroupsRequest>())).Returns(new DescribeSecurityGroupsResponse
            {
                SecurityGroups = { new SecurityGroup { GroupId = "sg-a", GroupName = "classic" }, new SecurityGroup { GroupId = "sg-b", GroupName = "web", VpcId = "vpc-1" } }
            });
            _ec2.Setup(e => e.DescribeSubnets(It.IsAny<DescribeSubnetsRequest>())).Returns(new DescribeSubnetsResponse
            {
                Subnets = { new Subnet { SubnetId = "subnet-1", AvailabilityZone = "us-east-1a", CidrBlock = "10.0.1.0/24" }, new Subnet { SubnetId = "subnet-2", AvailabilityZone = "us-east-1b" } }
            });
            _ec2.Setup(e => e.DescribeVpcs(It.IsAny<DescribeVpcsRequest>())).Returns(new DescribeVpcsResponse { Vpcs = { new Vpc { VpcId = "vpc-1", CidrBlock = "10.0.0.0/16" } } });
            var places = _server.DescribeSecurityGroups("us-east-1a", "any").ToList();
            // The VPC-less groups become one entry with this fixed ID, and subnet-2 is left out
            // because it is in another zone.
            Assert.Equal(new[] { "000000", "subnet-1" }, places.Select(p => p.Id));
            // A subnet entry is named by its CIDR, followed by its VPC's ID and CIDR.
            Assert.Equal("10.0.1.0/24 (vpc-1(10.0.0.0/16))", places[1].Name);
            // The subnet's entry carries only its VPC's group.
            Assert.Equal(new[] { "sg-b" }, places[1].SecurityGroups.Select(g => g.Id));
        }
    }
}
