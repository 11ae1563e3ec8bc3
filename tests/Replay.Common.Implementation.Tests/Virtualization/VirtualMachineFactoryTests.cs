/*
 * Checks how VirtualMachineFactory routes each kind of location and how
 * VirtualMachineBuilderFactory picks a Linux or Windows builder. Both tests use Moq mocks for
 * every collaborator, so each result can be compared by reference with the object a mock was set
 * up to return. The first test builds the factory with null for every dependency except the core
 * metadata cache and the Hyper-V and VirtualBox factories. Those three are therefore all that the
 * Hyper-V attach, the VirtualBox create and the two failing dispatches touch. The second test
 * swaps in a mock machine factory so that builder selection is the only behaviour under test.
 */
using System;
using System.IO;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.Implementation.Virtualization.VirtualBox;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    public class VirtualMachineFactoryTests
    {
        /// <summary>
        /// Passed both in mock setups and in calls; Moq matches this argument by value, so a setup
        /// built with it matches any call that passes CancellationToken.None.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public void DispatchesEachLocationToItsTarget()
        {
            var parameters = new VirtualMachineParameters();
            var agent = Mock.Of<ICommonMetadata>();
            var coreVersion = new Version(7, 1);
            var hyperV = new Mock<IHyperVVirtualMachineFactory>();
            var hyperVLocation = Mock.Of<IHyperVVirtualMachineLocation>();
            var hyperVMachine = Mock.Of<IVirtualMachine>();
            // The setup matches only these exact arguments, including coreVersion, which the
            // factory does not get from the caller; it has to read it from the core metadata cache
            // set up below and pass it through, or Attach returns null and the Assert.Same fails.
            hyperV.Setup(f => f.Attach(hyperVLocation, parameters, agent, coreVersion, None)).Returns(hyperVMachine);
            var virtualBox = new Mock<IVirtualBoxVirtualMachineFactory>();
            var virtualBoxLocation = new VirtualBoxVirtualMachineLocation("/vms", "vb01", "uuid");
            var virtualBoxMachine = Mock.Of<IVirtualMachine>();
            virtualBox.Setup(f => f.Create(virtualBoxLocation, parameters, agent)).Returns(virtualBoxMachine);
            // The cache mock returns CoreMetadata with Version 7.1, the same Version instance that
            // the Hyper-V setup expects.
            var core = Mock.Of<IMetadataCacheServiceAdapter>(m => m.GetCached() == new CoreMetadata { Version = coreVersion });
            var factory = new VirtualMachineFactory(null, null, null, null, null, core, hyperV.Object, virtualBox.Object, null, null, null);

            Assert.Same(hyperVMachine, factory.Attach(hyperVLocation, parameters, agent, null, None));
            Assert.Same(virtualBoxMachine, factory.Create(virtualBoxLocation, parameters, agent, null, None));
            // A fresh GUID folder name under the temp path means nothing exists there, so
            // attaching to this location fails with FileNotFoundException before any other
            // dependency is reached.
            var workstation = new VmwareWorkstationVirtualMachineLocation(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Assert.Throws<FileNotFoundException>(() => factory.Attach(workstation, parameters, agent, null, None));
            // A bare mock location matches none of the known location types, and the factory
            // rejects it with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => factory.Attach(Mock.Of<IVirtualMachineLocation>(), parameters, agent, null, None));
        }

        [Fact]
        public void BuildsALinuxOrWindowsExportOverTheTarget()
        {
            var target = new Mock<IVirtualMachine>();
            var machines = new Mock<IVirtualMachineFactory>();
            // Create and Attach both hand back the same target for any location, parameters and
            // agent, as long as credentials are null and the token is None.
            machines.Setup(f => f.Create(It.IsAny<IVirtualMachineLocation>(), It.IsAny<VirtualMachineParameters>(), It.IsAny<ICommonMetadata>(), null, None))
                .Returns(target.Object);
            machines.Setup(f => f.Attach(It.IsAny<IVirtualMachineLocation>(), It.IsAny<VirtualMachineParameters>(), It.IsAny<ICommonMetadata>(), null, None))
                .Returns(target.Object);
            var factory = new VirtualMachineBuilderFactory(new DiskReader(), new VolumeReader(), new VirtualDiskWriter(), machines.Object,
                Mock.Of<IWin32>(), Mock.Of<IExportConfigurationService>());
            var location = Mock.Of<IVirtualMachineLocation>();

            // The agent's OS wins; the parameters' OS counts only when the agent's is unknown.
            var ubuntu = Mock.Of<ICommonMetadata>(m => m.OSVersion == OperatingSystemFamily.Ubuntu);
            // The parameters say Windows2012, so the Linux result on the next line can only come
            // from the Ubuntu agent.
            var windows = new VirtualMachineParameters { OperatingSystemFamily = OperatingSystemFamily.Windows2012 };
            Assert.IsType<VirtualMachineBuilderLinux>(factory.Create(None, location, windows, ubuntu));
            var unknown = Mock.Of<ICommonMetadata>(m => m.OSVersion == OperatingSystemFamily.Unknown);
            // With the agent's OS Unknown, Attach falls back to the parameters' Windows2012 and
            // yields the Windows builder.
            Assert.IsType<VirtualMachineBuilderWindows>(factory.Attach(None, location, windows, unknown));

            // Agent and parameters both give no known OS (default VirtualMachineParameters), so no
            // builder can be chosen.
            Assert.Throws<InvalidOperationException>(() => factory.Create(None, location, new VirtualMachineParameters(), unknown));
            // The two builders returned earlier are never disposed in this test, so the single
            // expected Dispose is the machine made for the failed Create, released before the
            // exception escapes.
            target.Verify(m => m.Dispose(), Times.Once());
        }
    }
}
