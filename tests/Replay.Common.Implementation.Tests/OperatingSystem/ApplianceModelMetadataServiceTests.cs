/*
 * Tests the embedded-XML appliance model service. With WMI returning no product rows, the model
 * name cannot be read. With the model forced to DL4000 through reflection, the test checks
 * disk-group lookups by enclosure type and letter, the errors for unknown ones, and how default
 * repository disk names are numbered.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using Moq;
using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidConfiguration;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.OperatingSystem.Provisioning.RaidConfiguration;
using Xunit;

namespace Replay.Common.Implementation.Tests.OperatingSystem
{
    public class ApplianceModelMetadataServiceTests
    {
        [Fact]
        public void ReadsTheModelsDiskGroupsFromTheEmbeddedFile()
        {
            var wrapper = new Mock<IWmiWrapper>();
            // An empty result for the product query leaves no model name to read, so
            // ServerModelName throws.
            wrapper.Setup(w => w.ExecuteQuery("SELECT * FROM Win32_ComputerSystemProduct")).Returns(new ManagementObject[0]);
            var wmi = new Mock<IWmiWrapperFactory>();
            wmi.Setup(f => f.Create(@"\root\cimv2")).Returns(wrapper.Object);
            var service = new EmbeddedXmlApplianceModelMetadataService(wmi.Object);
            Assert.Throws<ApplianceConfigurationException>(() => service.ServerModelName);

            // Win32_ComputerSystemProduct.Name can't be faked off Windows (ManagementObject); the
            // model the DL\d+ pattern takes from it is set in its place.
            service = new EmbeddedXmlApplianceModelMetadataService(wmi.Object);
            // The field is private to the base class and holds a Lazy<string>. Replacing it before
            // anything reads the model name makes every lookup use DL4000; renaming the field
            // breaks this test.
            typeof(BaseApplianceModelMetadataService).GetField("_serviceModelName", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(service, new Lazy<string>(() => "DL4000"));
            // The DL4000 internal enclosure defines group C labelled REPO and group D labelled VM,
            // in that order.
            Assert.Equal(new[] { "C:REPO", "D:VM" }, service.GetDiskGroups("Internal").Select(g => g.DiskGroupType + ":" + g.Label));
            Assert.Equal("REPO", service.GetDiskGroup("MD1200", "C").Label);
            // MD1200 has no D group and MD3060 has no entry at all; both lookups throw
            // ApplianceConfigurationException.
            Assert.Throws<ApplianceConfigurationException>(() => service.GetDiskGroup("MD1200", "D"));
            Assert.Throws<ApplianceConfigurationException>(() => service.GetDiskGroups("MD3060"));

            // Numbering goes on after the known repository disks, past names already taken.
            var known = new ProvisioningRepositoryVolumesCollection { new ProvisioningVolume(), new ProvisioningVolume() };
            // repo_4 is lower-case, and REPO_5 below is only the result if names are compared
            // ignoring case.
            var taken = new[] { "REPO_3", "repo_4" }.Select(name => Mock.Of<IStorageVolume>(v => v.Name == name)).ToList();
            // Two known repository volumes put the first candidate at 3. REPO_3 and repo_4 are
            // taken, so the name is REPO_5.
            Assert.Equal("REPO_5", service.GenerateDefaultRepositoryDiskName(known, service.GetDiskGroup("Internal", "C"), taken));
            // With no known volumes and no taken names, numbering starts at 1 under the group's VM
            // label.
            Assert.Equal("VM_1", service.GenerateDefaultRepositoryDiskName(null, service.GetDiskGroup("Internal", "D"), null));
        }
    }
}
