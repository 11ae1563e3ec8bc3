/*
 * Checks two things about SQL Server instance handling. First, that the local and WMI version
 * mappers turn version numbers into SqlServerVersion releases. Second, that helpers from
 * SqlInteractionHelperFactory either turn connect failures from a mocked IServerConnectionFactory
 * into InvalidOperationException messages or pass them through unchanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Moq;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.Common.Implementation.Sql;
using Xunit;

namespace Replay.Common.Implementation.Tests.Sql
{
    public class SqlInstanceTests
    {
        [Fact]
        public void VersionsMapFromProductAndFileVersions()
        {
            // Local discovery reads the product version (15.0...), remote WMI the file version of sqlservr.exe (2019.150...).
            var local = new[] { "9.0.1399", "10.0.1600", "10.50.1600", "11.0.2100", "12.0.2000", "13.0.1601", "14.0.1000", "15.0.2000", "16.0.1000", "10.25", "17.0" }
                .Select(v => SqlInstancesInteractor.GetVersion(Version.Parse(v)));
            // The WMI mapper tells Sql2008 from Sql2008R2 by the first component alone (2007
            // against 2009), since both carry 100 in the second; a plain product version such as
            // 15.0.2000 is not recognised here.
            var remote = new[] { "2005.90.1399", "2007.100.1600", "2009.100.1600", "2011.110.2100", "2014.120.2000", "2015.130.1601", "2017.140.1000", "2019.150.2000", "2022.160.1000", "15.0.2000" }
                .Select(v => WmiSqlInstancesInteractor.GetVersion(Version.Parse(v)));
            var releases = new[] { SqlServerVersion.Sql2005, SqlServerVersion.Sql2008, SqlServerVersion.Sql2008R2, SqlServerVersion.Sql2012, SqlServerVersion.Sql2014,
                SqlServerVersion.Sql2016, SqlServerVersion.Sql2017, SqlServerVersion.Sql2019, SqlServerVersion.Sql2022 };

            // The local mapper returns Undefined for versions it does not know: 10.25 (major 10,
            // but neither minor 0 nor 50) and 17.0.
            Assert.Equal(releases.Concat(new[] { SqlServerVersion.Undefined, SqlServerVersion.Undefined }), local);
            // The WMI mapper reports its one unknown value as NotInstalled, not Undefined.
            Assert.Equal(releases.Concat(new[] { SqlServerVersion.NotInstalled }), remote);
        }

        [Fact]
        public void ConnectFailuresBecomeReadableMessages()
        {
            var connections = new Mock<IServerConnectionFactory>();
            var factory = new SqlInteractionHelperFactory(connections.Object, new SqlMetadataRetriever(), new Mock<IWin32>().Object);
            var info = new ConnectionInfo { ServerName = "127.0.0.1,1", InstanceName = "INST", UserName = "sa", Password = "pw" };
            // Each call builds a new helper from the same info, so whichever connection setup is
            // current at call time decides the outcome.
            Func<ISqlInteractionHelper> create = () => factory.Create(info, TimeSpan.FromSeconds(1), false, TimeSpan.FromSeconds(5), TimeSpan.Zero, true);

            // SMO's own connect failure, with no SQL error number to map.
            connections.Setup(c => c.Create(info, It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), true, false))
                .Returns(() => info.ToServerConnection("127.0.0.1,1", NetworkProtocol.TcpIp));
            // The returned ServerConnection is real and points at port 1 over TCP, so its own
            // connect attempt fails; the helper keeps that ConnectionFailureException as the inner
            // exception.
            using (var helper = create())
            {
                var error = Assert.Throws<InvalidOperationException>(() => helper.IsConnectedUnderSysadminPermissions());
                Assert.StartsWith("SQL Server instance is unavailable.", error.Message);
                Assert.IsType<ConnectionFailureException>(error.InnerException);
            }

            // Moq uses the most recent matching setup, so this throw replaces the earlier return;
            // the factory error 1326 is expected to become the credentials message, which ends
            // with the instance name.
            connections.Setup(c => c.Create(info, It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), true, false)).Throws(new Win32Exception(1326));
            Assert.Equal("Could not connect to SQL Server instance. Please specify correct credentials. SqlServer version INST",
                Assert.Throws<InvalidOperationException>(() => create().Connect()).Message);

            // An AggregateException holding per-protocol failures is not wrapped: Connect rethrows
            // the very same instance.
            var allProtocols = new AggregateException(new CannotConnectSqlSpecifiedProtocolException("Tcp", new TimeoutException()));
            connections.Setup(c => c.Create(info, It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), true, false)).Throws(allProtocols);
            Assert.Same(allProtocols, Assert.Throws<AggregateException>(() => create().Connect()));
        }
    }
}
