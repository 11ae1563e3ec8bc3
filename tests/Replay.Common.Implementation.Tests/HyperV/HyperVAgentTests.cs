/*
 * Exercises the Hyper-V agent classes with mocks in place of WMI, the remote agent and Win32. The
 * session-manager test follows several machines through creation, reuse, removal and expiry, with
 * an attach by serial number and a failed initialization along the way. The remote-machine test
 * checks that calls go to the agent, that configuration paths are rewritten and that disk uploads
 * are sent in 4 MiB chunks. Other tests cover the agent command line, the disk setting XML parser,
 * the host generation and core count, and host folders shared under the Core's id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection.V2012;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;
using Replay.Common.Implementation.NetworkAccess;
using Replay.Common.Implementation.Virtualization.HyperV.Protection;
using Xunit;

namespace Replay.Common.Implementation.Tests.HyperV
{
    public class HyperVAgentTests
    {
        /// <summary>
        /// Builds a mock machine and makes the factory return it only for these host, credential
        /// and port values. For SN-B the location argument must be empty, because that machine is
        /// attached by serial number and not by path. The mock accepts InitializeAndAttach only for
        /// its own location and reports its name as vm- plus the serial.
        /// </summary>
        private static Mock<IHyperVWmiVirtualMachine> Machine(Mock<IHyperVWmiVirtualMachineFactory> factory, string location, string serialNumber)
        {
            var machine = new Mock<IHyperVWmiVirtualMachine>();
            machine.SetupGet(m => m.VirtualMachineLocation).Returns(location);
            machine.SetupGet(m => m.VirtualMachineBiosSerialNumber).Returns(serialNumber);
            machine.Setup(m => m.InitializeAndAttach(It.IsAny<string>(), It.IsAny<string>(), location)).Returns(true);
            machine.Setup(m => m.GetVirtualMachineName()).Returns("vm-" + serialNumber);
            factory.Setup(f => f.Create("hv", "u", "p", serialNumber == "SN-B" ? string.Empty : location, 8006, It.IsAny<HyperVExtendedParameters>(), null, It.IsAny<CancellationToken>()))
                .Returns(machine.Object);
            return machine;
        }

        [Fact]
        public void KeepsOneSessionPerMachineUntilRemovedOrExpired()
        {
            var factory = new Mock<IHyperVWmiVirtualMachineFactory>();
            var a = Machine(factory, "/vms/a", "SN-A");
            var b = Machine(factory, "/vms/b", "SN-B");
            var c = Machine(factory, "/vms/c", "SN-C");
            using (var manager = new HyperVVirtualMachinesManager(factory.Object))
            {
                // The trailing slash here and its absence in the next call must lead to the same
                // machine, so the second call returns the first session and creates nothing new.
                var first = manager.GetOrCreateVirtualMachineAndAttach(new HyperVVirtualMachineRequest { Name = "a", Location = "/vms/a/" }, "hv", "u", "p", 8006, CancellationToken.None);
                var again = manager.GetOrCreateVirtualMachineAndAttach(new HyperVVirtualMachineRequest { Name = "a", Location = "/vms/a" }, "hv", "u", "p", 8006, CancellationToken.None);
                Assert.True(first.NewlyCreated);
                Assert.Equal(first.SessionId, again.SessionId);
                // Calls made by session id reach that session's machine mock.
                manager.SetProcessorCount(first.SessionId, 2);
                a.Verify(m => m.SetProcessorCount(2));

                // A machine found by BIOS serial number, in any case, is attached once.
                var attached = manager.AttachToExistingVirtualMachine(new HyperVVirtualMachineRequest { BiosSerialNumber = "SN-B" }, "hv", "u", "p", 8006, CancellationToken.None);
                // The location and name come from the machine that was found, since the request
                // gave only a serial number.
                Assert.Equal(new[] { "/vms/b", "vm-SN-B" }, new[] { attached.RemoteVirtualMachineSettings.Location, attached.RemoteVirtualMachineSettings.Name });
                Assert.Equal(attached.SessionId, manager.AttachToExistingVirtualMachine(new HyperVVirtualMachineRequest { BiosSerialNumber = "sn-b" }, "hv", "u", "p", 8006, CancellationToken.None).SessionId);
                // Two factory calls in all, one each for a and b; the repeated lookups reused
                // their sessions.
                factory.Verify(f => f.Create("hv", "u", "p", It.IsAny<string>(), 8006, It.IsAny<HyperVExtendedParameters>(), null, It.IsAny<CancellationToken>()), Times.Exactly(2));

                // Removal disposes the machine and forgets the id, so later calls with it throw
                // InvalidOperationException.
                manager.RemoveVirtualMachine(first.SessionId);
                a.Verify(m => m.Dispose());
                Assert.Throws<InvalidOperationException>(() => manager.GetVirtualMachineName(first.SessionId));

                // Looking the sessions over for another machine is no use of them: b, idle, expires.
                Thread.Sleep(500);
                // The 500 ms sleep has already left b idle beyond the 250 ms limit used below,
                // while c is created just before the sweep.
                var third = manager.GetOrCreateVirtualMachineAndAttach(new HyperVVirtualMachineRequest { Name = "c", Location = "/vms/c" }, "hv", "u", "p", 8006, CancellationToken.None);
                // Only sessions idle for longer than the given span are removed; c, used moments
                // ago, survives, as its name lookup below shows.
                manager.RemoveVirtualMachinesWithExpiredPing(TimeSpan.FromMilliseconds(250));
                b.Verify(m => m.Dispose());
                Assert.Equal("vm-SN-C", manager.GetVirtualMachineName(third.SessionId));

                // A machine whose initialization fails leaves no session behind.
                var d = Machine(factory, "/vms/d", "SN-D");
                // This setup replaces the success setup from Machine for /vms/d, so its
                // initialization throws.
                d.Setup(m => m.InitializeAndAttach(It.IsAny<string>(), It.IsAny<string>(), "/vms/d")).Throws(new InvalidOperationException());
                Assert.Throws<InvalidOperationException>(() => manager.GetOrCreateVirtualMachineAndAttach(new HyperVVirtualMachineRequest { Name = "d", Location = "/vms/d" }, "hv", "u", "p", 8006, CancellationToken.None));
                // The machine whose initialization threw is still disposed, not just left out of
                // the manager.
                d.Verify(m => m.Dispose());
            }

            // Disposing the manager disposes the sessions it still holds, which by now is only c.
            c.Verify(m => m.Dispose());
        }

        [Fact]
        public void BuildsAndParsesTheAgentCommandLine()
        {
            string text = new HyperVAgentCommandLine { Port = 8006, FindPortFrom = 8010 }.ToString();
            // Each switch is followed by its value in quotes and a space, so splitting on spaces
            // yields quoted values and an empty last token, both of which the parse below must
            // handle.
            Assert.Equal("/Port \"8006\" /FindPortFrom \"8010\" ", text);
            var parsed = new HyperVAgentCommandLine(text.Split(' '));
            Assert.Equal(new[] { 8006u, 8010u }, new[] { parsed.Port, parsed.FindPortFrom });
            // Switch names match regardless of case, and unquoted values parse as well.
            Assert.Equal(8011u, new HyperVAgentCommandLine(new[] { "/port", "8011" }).Port);
            // A switch without a value fails; a value that is not a number fails with the
            // FormatException kept as the inner exception.
            Assert.Throws<InvalidOperationException>(() => new HyperVAgentCommandLine(new[] { "/Port" }));
            Assert.IsType<FormatException>(Assert.Throws<InvalidOperationException>(() => new HyperVAgentCommandLine(new[] { "/Port", "x" })).InnerException);
        }

        [Fact]
        public void ForwardsARemoteMachineToTheAgentAndUploadsInChunks()
        {
            var agent = new Mock<IRemoteHyperVAgent>();
            var parameters = new HyperVExtendedParameters { UseVhdx = true, Preallocate = true };
            var machine = new RemoteHyperVWmiVirtualMachine(agent.Object, "hv", parameters, CancellationToken.None);
            // Settings calls are refused until InitializeAndAttach has succeeded.
            Assert.Throws<InvalidOperationException>(() => machine.SetRamMegabytes(2048));

            // The configuration files go to the machine's folder; the caller's list keeps its paths.
            HyperVVirtualMachineConfiguration sent = null;
            // The callback keeps the configuration the agent received, to compare it with the
            // caller's afterwards.
            agent.Setup(a => a.GetOrCreateVirtualMachineAndAttach("web", "d", "/vms", parameters, It.IsAny<HyperVVirtualMachineConfiguration>(), CancellationToken.None))
                .Callback((string n, string d, string l, HyperVExtendedParameters p, HyperVVirtualMachineConfiguration c, CancellationToken t) => sent = c).Returns(true);
            var configuration = new HyperVVirtualMachineConfiguration();
            configuration.ConfigurationFiles.Add(new HyperVVirtualMachineConfigurationFile { FileName = "/export/web.vmcx", FileType = HyperVConfigurationFileType.Vmcx });
            Assert.True(machine.InitializeAndAttach("web", "d", "/vms", configuration));
            // The file is copied into the target location under its own name: /export/web.vmcx
            // becomes /vms/web.vmcx.
            agent.Verify(a => a.CopyConfigurationFile("/export/web.vmcx", "/vms/web.vmcx"));
            Assert.Equal(new[] { "/vms/web.vmcx", "/export/web.vmcx" }, new[] { sent.ConfigurationFiles[0].FileName, configuration.ConfigurationFiles[0].FileName });

            machine.SetRamMegabytes(2048);
            agent.Verify(a => a.SetRamMegabytes(2048, CancellationToken.None));
            // With UseVhdx set, a disk name gets the .vhdx extension inside the /vms location
            // given to InitializeAndAttach.
            Assert.Equal("/vms/disk0.vhdx", machine.GetDiskPathFromName("disk0"));
            machine.CreateVirtualDisk("/vms/disk0.vhdx", 1024, 512, true);
            agent.Verify(a => a.CreateVirtualDisk("/vms/disk0.vhdx", 1024, 512, true, true, CancellationToken.None));

            string file = Path.GetTempFileName();
            try
            {
                // A 5 MiB file gives one full 4 MiB chunk and a 1 MiB remainder, so both the full
                // and the short last chunk are sent.
                File.WriteAllBytes(file, new byte[5 * 1024 * 1024]);
                var session = Guid.NewGuid();
                var chunks = new List<int>();
                agent.Setup(a => a.InitializeDataTransferSession("/vms/up.vhdx", CancellationToken.None)).Returns(session);
                // Records the count argument of each TransferData call, that is, the bytes sent in
                // that chunk.
                agent.Setup(a => a.TransferData(session, It.IsAny<int>(), It.IsAny<byte[]>())).Callback((Guid s, int count, byte[] data) => chunks.Add(count));
                var progress = new List<ulong>();
                machine.UploadVirtualDisk(file, "/vms/up.vhdx", CancellationToken.None, (done, total) => progress.Add(done));
                Assert.Equal(new[] { 4 * 1024 * 1024, 1024 * 1024 }, chunks);
                // Progress comes after each chunk as a running total: 4194304, then 5242880.
                Assert.Equal(new[] { 4UL * 1024 * 1024, 5UL * 1024 * 1024 }, progress);
                agent.Verify(a => a.FinalizeDataTransferSession(session, false));
            }
            finally
            {
                File.Delete(file);
            }

            machine.Dispose();
            // Disposing the machine also disposes the agent it was built with.
            agent.Verify(a => a.Dispose());
        }

        [Fact]
        public void ParsesTheVirtualHardDiskSettingData()
        {
            // Format slots: {0} is the class name, {1} the numeric disk type and {2} an optional
            // ParentPath property.
            const string Instance = "<INSTANCE CLASSNAME=\"{0}\"><PROPERTY NAME=\"Type\"><VALUE>{1}</VALUE></PROPERTY>"
                + "<PROPERTY NAME=\"Path\"><VALUE>C:\\vms\\a.avhdx</VALUE></PROPERTY>{2}"
                + "<PROPERTY NAME=\"MaxInternalSize\"><VALUE>1073741824</VALUE></PROPERTY>"
                + "<PROPERTY NAME=\"VirtualDiskId\"><VALUE>3f938edc-a93c-4460-b1d4-6affafb99ca9</VALUE></PROPERTY></INSTANCE>";
            const string Parent = "<PROPERTY NAME=\"ParentPath\"><VALUE>C:\\vms\\a.vhdx</VALUE></PROPERTY>";
            var parser = new HyperV2012V1VirtualHardDiskSettingDataParser();

            // Type 4 maps to Differencing, and its ParentPath is taken from the extra property.
            var info = parser.Parse(string.Format(Instance, "Msvm_VirtualHardDiskSettingData", 4, Parent));
            Assert.Equal(new object[] { VirtualHardDiskType.Differencing, @"C:\vms\a.avhdx", @"C:\vms\a.vhdx", 1073741824L, new Guid("3f938edc-a93c-4460-b1d4-6affafb99ca9") },
                new object[] { info.Type, info.Path, info.ParentPath, info.MaxInternalSize, info.VirtualDiskId });
            // Type 3 with no parent property gives an empty ParentPath rather than null.
            Assert.Equal(string.Empty, parser.Parse(string.Format(Instance, "Msvm_VirtualHardDiskSettingData", 3, string.Empty)).ParentPath);

            // A differencing disk without parent, an unknown type and another class are rejected.
            Assert.Throws<FormatException>(() => parser.Parse(string.Format(Instance, "Msvm_VirtualHardDiskSettingData", 4, string.Empty)));
            Assert.Throws<FormatException>(() => parser.Parse(string.Format(Instance, "Msvm_VirtualHardDiskSettingData", 5, Parent)));
            Assert.Throws<FormatException>(() => parser.Parse(string.Format(Instance, "Msvm_VirtualSystemSettingData", 4, Parent)));
        }

        [Fact]
        public void TellsTheHostGenerationAndCores()
        {
            var win32 = new Mock<IWin32>();
            // Cores are summed over all processors: 4 + 6 = 10.
            win32.Setup(w => w.GetProcessors()).Returns(new List<Processor> { new Processor { NumberOfCores = 4 }, new Processor { NumberOfCores = 6 } });
            var helper = new HyperVHelper(win32.Object, null);
            Assert.Equal(10, helper.GetPhysicalCoresCount());

            var generations = new List<HyperVVersion>();
            // Each pass replaces the GetVersionEx setup, so the helper sees a new family on every
            // call.
            foreach (var family in new[] { OperatingSystemFamily.WindowsServer2008R2, OperatingSystemFamily.WindowsServer2012R2, OperatingSystemFamily.WindowsServer2019, OperatingSystemFamily.WindowsServer2019_Core, OperatingSystemFamily.Windows10 })
            {
                win32.Setup(w => w.GetVersionEx()).Returns(new OSVersionInfo { OsFamily = family });
                generations.Add(helper.GetHyperVVersion());
            }

            Assert.Equal(new[] { HyperVVersion.Hyperv2008, HyperVVersion.Hyperv2012, HyperVVersion.Hyperv2012R2, HyperVVersion.Hyperv2016, HyperVVersion.Unknown }, generations.ToArray());
        }

        [Fact]
        public void SharesHostFoldersUnderTheCoresNameUntilDisposed()
        {
            var core = Guid.NewGuid();
            var ids = new Mock<IApplicationIdService>();
            ids.SetupGet(i => i.CoreId).Returns(core);
            var wmi = new Mock<IWmiWrapper>();
            wmi.SetupGet(w => w.HostName).Returns("hv");
            wmi.SetupGet(w => w.UserName).Returns("u");
            wmi.SetupGet(w => w.Password).Returns("p");
            // Two existing shares: one named after this Core's id plus a suffix, which counts as
            // its leftover, and an unrelated one that must stay.
            wmi.Setup(w => w.EnumShares()).Returns(new[] { new ShareFolder { Name = core + "-old" }, new ShareFolder { Name = "users" } });
            // The leftover share has an open connection, so its sessions are terminated as well as
            // the share deleted.
            wmi.Setup(w => w.EnumSharesConnections()).Returns(new[] { new ShareConnection { ShareName = core + "-old" } });
            var shares = new List<string>();
            // Captures each share name created for C:\VMS; the lowercase c:\vms passed in below
            // must arrive in this uppercase form for the setup to match.
            wmi.Setup(w => w.CreateShare(@"C:\VMS", It.IsAny<string>(), string.Empty, null)).Callback((string path, string name, string description, string group) => shares.Add(name));
            var mapper = new Mock<INetworkShareMapper>();

            using (var share = new HyperVRemoteLocationShareFactory(null, mapper.Object, ids.Object).Create("hv", "u", "p", wmi.Object))
            {
                // The shares this Core left before go first, then the folder is shared anew.
                string path = share.CreateNetworkShareForRemoteLocation(@"c:\vms", true);
                wmi.Verify(w => w.DeleteShare(core + "-old"));
                wmi.Verify(w => w.TerminateSessions(core + "-old"));
                wmi.Verify(w => w.DeleteShare("users"), Times.Never());
                Assert.StartsWith(core + "-", shares[0]);
                // The returned path is the UNC form \\host\share, and it is authenticated with the
                // credentials the WMI wrapper reports.
                Assert.Equal(@"\\hv\" + shares[0], path);
                mapper.Verify(m => m.AuthenticateNetworkPath(path, "u", "p"));

                // A detached share outlives the handle.
                share.CreateNetworkShareForRemoteLocation(@"C:\VMS");
                // Detaching the second share means the dispose below leaves it in place.
                share.DetachShare(shares[1]);
            }

            // Disposal deletes the first share, still attached, but not the detached one.
            wmi.Verify(w => w.DeleteShare(shares[0]));
            wmi.Verify(w => w.DeleteShare(shares[1]), Times.Never());
        }
    }
}
