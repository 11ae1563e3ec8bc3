/*
 * Tests RemoteSqlMetadataService with mocks: configuration returns the caller's defaults, the
 * instance interactor reports SQLA as running (2019) and SQLB as stopped (2016) on db-host, and
 * the helper factory records each ConnectionInfo it gets and returns one shared helper. That
 * helper fills each instance with one database named after the instance plus "-db". The tests
 * check which instances are read, with which server and credentials, that a failure stays on its
 * own instance, that virtual instances connect to their virtual server, and what the connection
 * test demands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Authentication;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Common.Implementation.Tests.Sql
{
    public class RemoteSqlMetadataServiceTests
    {
        /// <summary>
        /// Every ConnectionInfo given to the factory, in order; xUnit builds a new class instance
        /// per test, so this starts empty in each one.
        /// </summary>
        private readonly List<ConnectionInfo> _connections = new List<ConnectionInfo>();
        private readonly Mock<ISqlInteractionHelper> _helper = new Mock<ISqlInteractionHelper>();
        private readonly RemoteSqlMetadataService _service;

        public RemoteSqlMetadataServiceTests()
        {
            var configuration = new Mock<IConfigurationService>();
            // Returns whatever defaults the caller supplies.
            configuration.Setup(c => c.ReadSingleSettingOrDefault(It.IsAny<string>(), It.IsAny<Func<SqlMetadataConfiguration>>()))
                .Returns((string name, Func<SqlMetadataConfiguration> defaults) => defaults());
            var instances = new Mock<IRemoteSqlInstancesInteractor>();
            instances.Setup(i => i.GetSupportedInstancesSummaryInfo("db-host", It.IsAny<string>(), It.IsAny<string>())).Returns(() => new[]
            {
                new InstanceSummary { Name = "SQLA", Version = SqlServerVersion.MSSql2019, IsRunning = true },
                new InstanceSummary { Name = "SQLB", Version = SqlServerVersion.MSSql2016, IsRunning = false },
            });
            var factory = new Mock<ISqlInteractionHelperFactory>();
            factory.Setup(f => f.Create(It.IsAny<ConnectionInfo>(), It.IsAny<TimeSpan>(), It.IsAny<bool>(), It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), It.IsAny<bool>()))
                .Callback((ConnectionInfo info, TimeSpan a, bool b, TimeSpan c, TimeSpan d, bool e) => _connections.Add(info))
                .Returns(_helper.Object);
            // For example instance SQLA gets a database named SQLA-db.
            _helper.Setup(h => h.FillSqlInstanceMetadata(It.IsAny<Instance>(), It.IsAny<bool>()))
                .Callback((Instance instance, bool useSqlQuery) => instance.Databases.Add(new Database { Name = instance.Name + "-db" }));
            _service = new RemoteSqlMetadataService(configuration.Object, instances.Object, factory.Object, new Mock<IWin32>().Object);
        }

        /// <summary>
        /// Default account dom\admin with password pw, plus whatever per-instance credentials are
        /// given.
        /// </summary>
        private static MetadataCredentials Credentials(params InstanceCredentials[] instances)
        {
            return new MetadataCredentials
            {
                DefaultCredentials = new BaseCredentials { UserName = @"dom\admin", PasswordDecrypted = "pw" },
                SqlCredentials = new SqlCredentials { InstancesCredentials = new Collection<InstanceCredentials>(instances) }
            };
        }

        [Fact]
        public void GathersRunningInstancesWithTheirOwnCredentials()
        {
            // The credentials say "sqla" while the interactor says "SQLA", so they are expected to
            // match regardless of case; only SQLA is read, as SQLB is not running.
            var metadata = _service.GetSqlMetadata("db-host",
                Credentials(new InstanceCredentials { InstanceName = "sqla", UserName = "sa", PasswordDecrypted = "secret" }), null);

            Assert.Null(metadata.MetadataError);
            Assert.Equal(new[] { "SQLA-db" }, metadata.Instances.SelectMany(i => i.Databases).Select(d => d.Name));
            var connection = Assert.Single(_connections);
            // A remote connection using SQL authentication from the instance's credentials and the
            // version from the instance summary; the instance name is the one spelled in the
            // credentials.
            Assert.Equal(new object[] { "db-host", "sqla", "sa", "secret", false, true, SqlServerVersion.MSSql2019 },
                new object[] { connection.ServerName, connection.InstanceName, connection.UserName, connection.Password,
                    connection.UseWindowsAuthentication, connection.IsRemote, connection.Version });
        }

        [Fact]
        public void ClusterInstancesConnectToTheirVirtualServerAndFailuresStayPerInstance()
        {
            var cluster = new SqlClusterMetadata();
            cluster.VirtualInstances.Add(new SqlVirtualInstance { LocalInstanceName = "SQLB", VirtualServerName = "VS1" });
            // Replaces the fill behaviour for SQLA only, making its read throw.
            _helper.Setup(h => h.FillSqlInstanceMetadata(It.Is<Instance>(i => i.Name == "SQLA"), It.IsAny<bool>())).Throws(new InvalidOperationException("down"));

            var metadata = _service.GetSqlMetadata("db-host",
                Credentials(new InstanceCredentials { InstanceName = "SQLB", UseWindowsAuthentication = true, UseDefaultCredentials = true }), cluster);

            // Stopped SQLB is read too on a cluster, through its virtual server, with the default account.
            Assert.Equal(new[] { "db-host", "VS1" }, _connections.Select(c => c.ServerName));
            // Both connections use the default account: SQLB's entry asks for default credentials
            // and SQLA has no entry of its own.
            Assert.Equal(new[] { @"dom\admin", @"dom\admin" }, _connections.Select(c => c.UserName));
            // SQLA's failure is stored on SQLA, and SQLB is still read.
            Assert.Equal("down", metadata.Instances[0].MetadataError.Message);
            Assert.True(metadata.Instances[1].IsCluster);
            Assert.Equal("VS1", metadata.Instances[1].SqlVirtualServerName);

            // The virtual instance is reached through its virtual server, VS2.
            var virtualMetadata = _service.GetVirtualSqlMetadata("db-host", new[] { new VirtualInstanceCredentials { InstanceName = "SQLV", VirtualServerName = "VS2" } });
            Assert.Equal("VS2", _connections.Last().ServerName);
            Assert.Equal("SQLV-db", virtualMetadata.Instances.Single().Databases.Single().Name);
        }

        [Fact]
        public void ConnectionTestNeedsAKnownInstanceAndSysadminRights()
        {
            var credentials = Credentials();
            // NONE is not among the interactor's instances, so the test is refused.
            Assert.Throws<InvalidOperationException>(() => _service.TestSqlConnection("db-host", "NONE", credentials, null));
            // The helper's sysadmin check returns Moq's default false here, so a known instance is
            // still refused.
            Assert.Throws<AuthenticationException>(() => _service.TestSqlConnection("db-host", "sqlb", credentials, null));
            _helper.Setup(h => h.IsConnectedUnderSysadminPermissions()).Returns(true);
            _service.TestSqlConnection("db-host", "sqlb", credentials, null);
            // Two disposals come from the refused and the successful sqlb tests; the NONE call is
            // expected to stop before any helper is disposed.
            _helper.Verify(h => h.Dispose(), Times.Exactly(2));
        }
    }
}
