/*
 * Checks two parts of virtualization setup. VirtualMachineLocationFactory returns the location
 * class for each export target and keeps the values it is given. ExportConfigurationService reads
 * its settings through a ConfigurationService and falls back to defaults while nothing has been
 * stored.
 */
using System;
using System.IO;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    public class LocationsAndExportSettingsTests
    {
        [Fact]
        public void MakesTheLocationOfEachTarget()
        {
            IVirtualMachineLocationFactory factory = new VirtualMachineLocationFactory();

            Assert.IsType<VmwareWorkstationVirtualMachineLocation>(factory.FromWorkstationPath(@"D:\vms", "web"));
            Assert.IsType<EC2VirtualMachineLocation>(factory.FromEC2Location("AKIA", "vpc-1", true, false, true, false, "web"));
            Assert.IsType<HyperVVirtualMachineLocation>(factory.FromHyperVLocation(@"C:\vms", "web", "hv01", 8006, "admin", "pw", new HyperVExtendedParameters()));
            Assert.IsType<VirtualBoxRemoteWindowsVirtualMachineLocation>(
                factory.FromVirtualBoxRemoteWindowsVirtualMachineLocation(@"\\host\vms", "web", "share", "pw", "uuid-1", "account", "pw2"));
            var esx = Assert.IsType<VmwareEsxVirtualMachineLocation>(
                factory.FromEsxLocation("vc", 443, "root", "pw", "datastore-1", "resgroup-2", "domain-3", "datacenter-4", "web"));
            // The ESX location keeps the vCenter host and port, the object ids and the name; the
            // credentials are not checked here.
            Assert.Equal(new object[] { "vc", 443, "datastore-1", "resgroup-2", "domain-3", "datacenter-4", "web" },
                new object[] { esx.VcenterHost, esx.VcenterPort, esx.DatastoreId, esx.ResourcePoolId, esx.ComputeResourceId, esx.DatacenterId, esx.Name });
            // The method takes the uuid last, the constructor before port and timeout.
            var linux = Assert.IsType<VirtualBoxRemoteLinuxVirtualMachineLocation>(
                factory.FromVirtualBoxRemoteLinuxVirtualMachineLocation("/vms", "web", "host", "user", "pw", 22, 30, "uuid-2"));
            // Port and timeout come back as uints.
            Assert.Equal(new object[] { "uuid-2", 22u, 30u }, new object[] { linux.Uuid, linux.Port, linux.Timeout });
        }

        [Fact]
        public void ReadsTheExportSettingsOrTheirDefaults()
        {
            // A fresh folder named by a new GUID keeps the stored settings apart from other runs.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                var configuration = new ConfigurationService(folder);
                using (var service = new ExportConfigurationService(configuration))
                {
                    IExportConfigurationService settings = service;
                    // Nothing is stored yet, so the defaults come back: 15 minutes for both
                    // retries and for clean-up, 1 minute for clean-up during shutdown, and the
                    // free-space check not skipped.
                    CommonExportConfiguration defaults = settings.ReadConfiguration();
                    Assert.Equal(new object[] { 15u, 15u, 15u, 1u, false }, new object[] { defaults.RetryFailedOperationTimeoutMinutes,
                        defaults.RetryVddkApiTimeoutMinutes, defaults.CleanUpTimeoutInMinutes, defaults.CleanUpDuringShutdownTimeoutInMinutes, defaults.SkipFreeSpaceCheck });
                    // The export settings are marked as part of the configuration that can be
                    // backed up.
                    Assert.True(service.IsBackupableConfiguration);

                    // Only three fields are set, and the read below checks just those.
                    configuration.WriteSingleSetting(ExportConfigurationService.ConfigurationNamespaceName,
                        new CommonExportConfiguration { RetryFailedOperationTimeoutMinutes = 30, RetryVddkApiTimeoutMinutes = 5, SkipFreeSpaceCheck = true });
                    CommonExportConfiguration stored = settings.ReadConfiguration();
                    // The minute counts are exposed again as TimeSpans: 30 minutes and 5 minutes.
                    Assert.Equal(TimeSpan.FromMinutes(30), stored.RetryFailedOperationTimeout);
                    Assert.Equal(TimeSpan.FromMinutes(5), stored.RetryVddkApiTimeout);
                    Assert.True(stored.SkipFreeSpaceCheck);
                }
            }
            finally
            {
                // The folder is deleted only if it exists, since the configuration service may not
                // have created it.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
