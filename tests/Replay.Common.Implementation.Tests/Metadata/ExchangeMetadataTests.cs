/*
 * Exercises the local and remote services that describe mail servers, their databases and database
 * availability groups. The tests use an in-memory directory from FakeDirectory, mocked Win32, WMI
 * and directory factories, and mocked failover-cluster helpers. Server and Database build
 * directory objects as attribute-to-values dictionaries that refer to each other by distinguished
 * name: a database names its owning server and its group, and a database copy sits under the
 * database with the server's name as its cn. Local and Remote wire a service to these mocks. Each
 * test then checks how versions, volumes, credentials and group membership are derived, and that
 * failures come back in ErrorDetails instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using Moq;
using Replay.Common.Contracts.AD;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Cluster;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.AD;
using Replay.Common.Implementation.Cluster.FailoverCluster;
using Replay.Common.Implementation.Metadata.Exchange;
using Replay.Common.Implementation.Tests.AD;
using Xunit;
using FileAttributes = Replay.Common.Contracts.Win32Api.NativeTypes.FileAttributes;

namespace Replay.Common.Implementation.Tests.Metadata
{
    public class ExchangeMetadataTests
    {
        /// <summary>
        /// Container under which every server distinguished name is built; database owners and
        /// group back-links refer to servers as CN=name followed by this.
        /// </summary>
        private const string Servers = "CN=Servers,CN=Exchange Administrative Group,CN=Configuration,DC=corp,DC=local";
        /// <summary>
        /// The group's distinguished name, which databases and member servers point to; its first
        /// CN, DAG1, is what appears as the group name.
        /// </summary>
        private const string Dag = "CN=DAG1,CN=Database Availability Groups,CN=Configuration,DC=corp,DC=local";

        /// <summary>
        /// Two credential pairs: the directory is expected to receive the ExchangeCredentials pair,
        /// and the remote cluster mock answers only to that pair.
        /// </summary>
        private static readonly MetadataCredentials Credentials = new MetadataCredentials
        {
            DefaultCredentials = new BaseCredentials { UserName = @"corp\admin", PasswordDecrypted = "pw" },
            ExchangeCredentials = new BaseCredentials { UserName = @"corp\exadmin", PasswordDecrypted = "expw" },
        };

        /// <summary>
        /// The serial string carries the version as the directory reports it, and objectGUID is new
        /// on each call. A dagLink adds the attribute that ties the server to a group.
        /// </summary>
        private static Dictionary<string, object[]> Server(string name, string serial, string dagLink = null)
        {
            var server = FakeDirectory.Object("objectCategory", "msExchExchangeServer", "cn", name, "distinguishedName", $"CN={name},{Servers}",
                "serialNumber", serial, "msExchInstallPath", @"C:\Exchange\", "msExchDataPath", @"D:\Data\", "objectGUID", Guid.NewGuid().ToByteArray());
            if (dagLink != null)
            {
                server["msExchMDBAvailabilityGroupLink"] = new object[] { dagLink };
            }

            return server;
        }

        /// <summary>
        /// A mailbox database owned by the server, and its copy on the server.
        /// </summary>
        private static Dictionary<string, object[]>[] Database(string name, string server)
        {
            // The database's own distinguished name, which is also the parent of its copy object.
            var database = $"CN={name},CN=Databases,CN=Configuration,DC=corp,DC=local";
            // Log and database files sit on L: and E:, so the volume mock from Win32 turns them
            // into \\?\Volume{L}\ and \\?\Volume{E}\.
            return new[]
            {
                FakeDirectory.Object("distinguishedName", database, "cn", name, "name", name, "objectClass", "top|msExchMDB|msExchPrivateMDB",
                    "msExchESEParamLogFilePath", $@"L:\{name}\", "msExchEDBFile", $@"E:\{name}\", "msExchOwningServer", $"CN={server},{Servers}",
                    "msExchMasterServerOrAvailabilityGroup", Dag),
                FakeDirectory.Object("objectCategory", "msExchMDBCopy", "objectClass", "msExchMDBCopy", "cn", server, "distinguishedName", $"CN={server},{database}"),
            };
        }

        private static Mock<IWin32> Win32(Version fileVersion)
        {
            var win32 = new Mock<IWin32>();
            win32.Setup(w => w.GetServicePathByName("MSExchangeIS")).Returns(@"C:\Exchange\Bin\Microsoft.Exchange.Store.Service.exe");
            // Every file reports the same version, which is what the local service reads to tell
            // the release.
            win32.Setup(w => w.GetVersionInfo(It.IsAny<string>())).Returns(fileVersion);
            win32.Setup(w => w.GetServiceStatusByName("MSExchangeIS")).Returns(ServiceControllerStatus.Running);
            // Every path is a directory and resolves to itself, so a volume name depends only on
            // the path's drive letter.
            win32.Setup(w => w.GetFileAttributes(It.IsAny<string>())).Returns(FileAttributes.FILE_ATTRIBUTE_DIRECTORY);
            win32.Setup(w => w.GetFinalPathName(It.IsAny<string>())).Returns((string path) => path);
            // Builds the volume name from the first character, so "E:\DB01\" becomes
            // \\?\Volume{E}\; the doubled braces are literal braces around the interpolated
            // letter.
            win32.Setup(w => w.GetVolumeNameForVolumeMountPoint(It.IsAny<string>())).Returns((string path) => new VolumeName($@"\\?\Volume{{{path[0]}}}\"));
            return win32;
        }

        /// <summary>
        /// The service runs as server MBX1; its virtual-server helper is a bare mock for any
        /// arguments, so cluster lookups through it find nothing.
        /// </summary>
        private static ExchangeMetadataService Local(Mock<IWin32> win32, Mock<IActiveDirectory> directory)
        {
            var factory = new Mock<IActiveDirectoryFactory>();
            factory.Setup(f => f.Create()).Returns(directory.Object);
            var helpers = new Mock<IVirtualExchangeServerHelperFactory>();
            helpers.Setup(h => h.Create(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>())).Returns(new Mock<IVirtualExchangeServerHelper>().Object);
            return new ExchangeMetadataService(win32.Object, helpers.Object, factory.Object, "MBX1", "u", "p");
        }

        [Fact]
        public void LocalServerIsReadFromTheServiceAndTheDirectory()
        {
            // One server, one database it owns, and that database's copy on it.
            var directory = FakeDirectory.Over(new[] { Server("MBX1", "Version 15.1 (Build 30225.42)") }.Concat(Database("DB01", "MBX1")).ToArray());
            // File version 15.1 gives Version2016 below, and the data path D:\Data\ gives the data
            // volume \\?\Volume{D}\.
            var metadata = Local(Win32(new Version(15, 1, 2507, 6)), directory).GetExchangeMetadata(Credentials);

            Assert.Null(metadata.ErrorDetails);
            Assert.True(metadata.IsExchangeInstalled);
            var server = metadata.ExchangeServer;
            Assert.Equal(new object[] { "MBX1", ExchangeServerVersion.Version2016, PeFilePlatform.X64, true, ExchangeClusterType.None, @"\\?\Volume{D}\" },
                new object[] { server.CommonName, server.Version, server.Platform, server.IsServiceRunning, server.ClusterType, server.DataVolume.GuidName });
            var store = Assert.Single(server.MailStores);
            // IsOwner holds because msExchOwningServer points at MBX1. DagName comes from the
            // database's group link, even though no group object exists here and the server's
            // ClusterType stays None.
            Assert.Equal(new object[] { "DB01", MailStoreType.Private, true, "DAG1", @"L:\DB01\", @"\\?\Volume{E}\" },
                new object[] { store.Name, store.MailStoreType, store.IsOwner, store.DagName, store.LogFilePath, store.ExchangeDatabaseVolume.GuidName });
            // The directory receives the ExchangeCredentials pair, not DefaultCredentials.
            directory.Verify(d => d.SetCredentials(@"corp\exadmin", "expw"));
        }

        [Fact]
        public void LocalDetectionAndErrors()
        {
            // The directory's serial says 16.0 in all three calls, so the different results below
            // follow only the file version.
            var directory = FakeDirectory.Over(Server("MBX1", "Version 16.0 (Build 1)"));

            // Exchange 2007 (8.x) counts as not installed; no credentials, or an unknown directory version, is an error.
            Assert.False(Local(Win32(new Version(8, 3)), directory).GetExchangeMetadata(Credentials).IsExchangeInstalled);
            // Empty credentials still yield a filled ExchangeServer with its version; only
            // ErrorDetails reports the missing user name and password.
            var noCredentials = Local(Win32(new Version(15, 2)), directory).GetExchangeMetadata(new MetadataCredentials());
            Assert.Equal("User name, and Password cannot be null or empty.", noCredentials.ErrorDetails.Message);
            Assert.Equal(ExchangeServerVersion.Version2019, noCredentials.ExchangeServer.Version);
            // With file version 15.0 the failure is reported by exception type name in
            // ErrorDetails instead of being thrown.
            var unknown = Local(Win32(new Version(15, 0)), directory).GetExchangeMetadata(Credentials);
            Assert.Equal(typeof(UnknownExchangeVersionException).FullName, unknown.ErrorDetails.ExceptionType);
        }

        [Fact]
        public void LocalDagMemberGivesTheWholeGroup()
        {
            // The group names its witness and back-links both member servers.
            var group = FakeDirectory.Object("distinguishedName", Dag, "cn", "DAG1", "msExchFileShareWitness", "FS1",
                "msExchMDBAvailabilityGroupBL", $"CN=MBX1,{Servers}|CN=MBX2,{Servers}");
            // Both servers link to the group, and each owns one database.
            var directory = FakeDirectory.Over(new[] { group, Server("MBX1", "Version 15.2 (Build 1)", Dag), Server("MBX2", "Version 15.2 (Build 1)", Dag) }
                .Concat(Database("DB01", "MBX1")).Concat(Database("DB02", "MBX2")).ToArray());

            // GetExchangeCluster, unlike GetExchangeMetadata, returns the group in place of the
            // server when the local server is a member.
            var metadata = Local(Win32(new Version(15, 2, 1118, 7)), directory).GetExchangeCluster(Credentials);

            Assert.Null(metadata.ErrorDetails);
            var dag = Assert.IsType<ExchangeDatabaseAvailabilityGroup>(metadata.ExchangeServer);
            Assert.Equal(new object[] { "DAG1", "FS1", ExchangeClusterType.DatabaseAvailabilityGroupMember, ExchangeServerVersion.Version2019, true },
                new object[] { dag.CommonName, dag.FileShareWitness, dag.ClusterType, dag.Version, dag.IsServiceRunning });
            // Member servers come out in back-link order, each with only the database it owns.
            Assert.Equal(new[] { "MBX1:DB01", "MBX2:DB02" }, dag.ExchangeServers.SelectMany(s => s.MailStores.Select(m => s.CommonName + ":" + m.Name)));
        }

        [Fact]
        public void ClusterVirtualServersComeFromTheClusterGroups()
        {
            var cluster = new Mock<IWindowsFailoverClusterHelper>();
            var store = new ExchangeClusterStore { Name = "Exchange Information Store" };
            // A plain disk resource next to the store; the helper has to return that same
            // ExchangeClusterStore instance, as Assert.Same checks.
            cluster.Setup(c => c.GetResources()).Returns(new[] { new ClusterResource { Name = "Disk 1" }, store });
            // Of the three groups only the two ExchangeVirtualServer ones count, in order; the
            // second has no Name, only a VirtualServerName.
            cluster.Setup(c => c.GetGroups()).Returns(new[] { new ClusterResourceGroup { Name = "Cluster Group" },
                new ExchangeVirtualServer { Name = "EVS group", VirtualServerName = "EVS1" }, new ExchangeVirtualServer { VirtualServerName = "EVS2" } });
            var clusters = new Mock<IWindowsFailoverClusterHelperFactory>();
            // Matches only when the helper asks for the cluster with true as the last argument;
            // any other call gets null from the loose mock.
            clusters.Setup(c => c.Create("node1", "u", "p", true)).Returns(cluster.Object);
            var helper = new WmiVirtualExchangeServerHelperFactory(clusters.Object).Create("node1", "u", "p");

            Assert.Same(store, helper.GetExchangeClusterInformation());
            Assert.Equal(new[] { "EVS1", "EVS2" }, store.ExchangeVirtualServers.Select(v => v.VirtualServerName));
            // The single instance name is the first virtual server's name.
            Assert.Equal("EVS1", helper.GetExchangeSingleVirtualInstanceName());
            cluster.Verify(c => c.Connect());

            // A failing group lookup gives null instead of an exception.
            cluster.Setup(c => c.GetGroups()).Throws(new InvalidOperationException("cluster down"));
            Assert.Null(helper.GetExchangeSingleVirtualInstanceName());
        }

        private static Mock<IWmiWrapper> RemoteHost(Version productVersion)
        {
            var wmi = new Mock<IWmiWrapper>();
            wmi.Setup(w => w.GetServiceInfo("MSExchangeIS")).Returns(new ServiceInfo { Started = true, PathName = @"C:\Exchange\Bin\store.exe" });
            wmi.Setup(w => w.GetProductInfoByName("Microsoft Exchange Server")).Returns(new ProductInfo { Version = productVersion, InstallSource = @"C:\" });
            wmi.Setup(w => w.GetServiceInfo("ClusSvc")).Returns(new ServiceInfo());
            wmi.Setup(w => w.DomainInfo).Returns(new DomainInfo { DomainControllerAddress = "10.0.0.1" });
            return wmi;
        }

        /// <summary>
        /// WMI answers only for host exch-vip, through either factory overload.
        /// </summary>
        private static RemoteExchangeMetadataService Remote(Mock<IWmiWrapper> wmi, Mock<IActiveDirectoryFactory> directories)
        {
            var wmiFactory = new Mock<IWmiWrapperFactory>();
            wmiFactory.Setup(f => f.Create("exch-vip", It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>(), It.IsAny<AuthenticationLevel>())).Returns(wmi.Object);
            wmiFactory.Setup(f => f.Create("exch-vip", It.IsAny<string>(), It.IsAny<string>(), It.IsAny<bool>())).Returns(wmi.Object);
            var node = new ClusterNode { FQDN = "mbx1.corp.local" };
            node.Addresses.Add("10.0.0.5");
            var cluster = new Mock<IWindowsFailoverClusterHelper>();
            cluster.Setup(c => c.GetNodes()).Returns(new[] { new ClusterNode { FQDN = "mbx9.corp.local" }, node });
            var clusters = new Mock<IWindowsFailoverClusterHelperFactory>();
            clusters.Setup(c => c.Create("exch-vip", @"corp\exadmin", "expw", true)).Returns(cluster.Object);
            return new RemoteExchangeMetadataService(directories.Object, wmiFactory.Object, clusters.Object);
        }

        [Fact]
        public void RemoteServerIsFoundThroughItsClusterNodeAndTheDomainController()
        {
            var directory = FakeDirectory.Over(new[] { Server("MBX1", "Version 15.1 (Build 30225.42)") }.Concat(Database("DB01", "MBX1")).ToArray());
            var directories = new Mock<IActiveDirectoryFactory>();
            // The host itself offers no directory, so the service has to reach the directory
            // through the domain controller address from WMI.
            directories.Setup(f => f.Create("exch-vip")).Throws(new ActiveDirectoryException("no directory here", null));
            directories.Setup(f => f.Create("10.0.0.1")).Returns(directory.Object);

            var metadata = Remote(RemoteHost(new Version(15, 1, 2507, 6)), directories).GetExchangeMetadata("exch-vip", new[] { "10.0.0.5" }, Credentials);

            Assert.True(metadata.IsExchangeInstalled);
            // The remote service uses the E2K-style values, and InstallPath comes from the
            // directory's msExchInstallPath.
            Assert.Equal(new object[] { "MBX1", ExchangeServerVersion.E2K16, true, @"C:\Exchange\" }, new object[] { metadata.ExchangeServer.CommonName,
                metadata.ExchangeServer.Version, metadata.ExchangeServer.IsServiceRunning, metadata.ExchangeServer.InstallPath });
            var store = Assert.Single(metadata.ExchangeServer.MailStores);
            // The private database that the local service reports as Private comes back here as
            // Information.
            Assert.Equal(new object[] { "DB01", MailStoreType.Information, @"L:\DB01\" }, new object[] { store.Name, store.MailStoreType, store.LogFilePath });

            // A host that reports no domain has no controller to fall back to.
            var host = RemoteHost(new Version(15, 1, 2507, 6));
            host.Setup(w => w.DomainInfo).Returns((DomainInfo)null);
            metadata = Remote(host, directories).GetExchangeMetadata("exch-vip", new[] { "10.0.0.5" }, Credentials);
            // A result is still returned; the missing domain shows only in the error message.
            Assert.StartsWith("The value specified is not a valid domain address.", metadata.ErrorDetails.Message);
        }

        [Fact]
        public void RemoteServerMissingFromTheDirectoryKeepsTheDetectedOne()
        {
            var directories = new Mock<IActiveDirectoryFactory>();
            // The directory knows only MBX2, so it holds no entry for the matched node.
            directories.Setup(f => f.Create("exch-vip")).Returns(FakeDirectory.Over(Server("MBX2", "Version 15.1 (Build 30225.42)")).Object);

            var metadata = Remote(RemoteHost(new Version(15, 1, 2507, 6)), directories).GetExchangeMetadata("exch-vip", new[] { "10.0.0.5" }, Credentials);

            // Installation, version and service state still come from WMI, with product version
            // 15.1 giving E2K16.
            Assert.Equal(new object[] { true, ExchangeServerVersion.E2K16, true }, new object[] { metadata.IsExchangeInstalled, metadata.ExchangeServer.Version, metadata.ExchangeServer.IsServiceRunning });
        }

        [Fact]
        public void RemoteSummaryWithoutCredentialsIsAnError()
        {
            // Missing credentials surface as ArgumentException, by full type name in ErrorDetails;
            // the directory factory here has no setups.
            var metadata = Remote(RemoteHost(new Version(15, 1, 2507, 6)), new Mock<IActiveDirectoryFactory>()).GetExchangeSummaryMetadata("exch-vip", new MetadataCredentials());

            Assert.Equal(typeof(ArgumentException).FullName, metadata.ErrorDetails.ExceptionType);
        }

        [Fact]
        public void RemoteSummaryTellsTheReleaseFromTheProductVersion()
        {
            // The directory accepts only the ExchangeCredentials pair and is reached through the
            // parameterless Create.
            var directory = new Mock<IActiveDirectory>();
            directory.Setup(d => d.ValidateCredentials(@"corp\exadmin", "expw")).Returns(true);
            var directories = new Mock<IActiveDirectoryFactory>();
            directories.Setup(f => f.Create()).Returns(directory.Object);

            // One fresh service per product version; a result with an error or with nothing
            // installed maps to Unknown, so it fails the comparison.
            var versions = new[] { new Version(14, 3, 123, 4), new Version(15, 0, 1497, 2), new Version(15, 1, 2507, 6), new Version(15, 2, 1118, 7) }
                .Select(v => Remote(RemoteHost(v), directories).GetExchangeSummaryMetadata("exch-vip", Credentials))
                .Select(m => m.ErrorDetails == null && m.IsExchangeInstalled ? m.ExchangeServer.Version : ExchangeServerVersion.Unknown).ToArray();

            // 14.3, 15.0, 15.1 and 15.2 give E2K10, E2K13, E2K16 and Office365, while the local
            // service reports 15.2 as Version2019.
            Assert.Equal(new[] { ExchangeServerVersion.E2K10, ExchangeServerVersion.E2K13, ExchangeServerVersion.E2K16, ExchangeServerVersion.Office365 }, versions);
        }
    }
}
