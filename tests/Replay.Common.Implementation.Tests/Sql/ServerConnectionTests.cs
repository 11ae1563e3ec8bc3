/*
 * Tests ServerConnectionFactory and the per-protocol connection builders. The factory test mocks
 * WMI so Tcp, Sm and Np are listed as enabled for an address where no server listens; every
 * attempt then fails and the factory gathers the failures into one AggregateException. The builder
 * test checks the server string each builder produces and when the TCP and named pipe builders
 * consult WMI for a port or pipe name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.SqlServer.Management.Common;
using Moq;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.Common.Implementation.Sql;
using Xunit;

namespace Replay.Common.Implementation.Tests.Sql
{
    public class ServerConnectionTests
    {
        [Fact]
        public void FactoryTriesEachEnabledProtocolThenRefreshesTheListFromWmi()
        {
            var queries = new List<string>();
            var wmi = new Mock<IWmi>();
            // Records each query text and returns the three protocol names whatever the query is.
            wmi.Setup(w => w.ExecuteQuery(It.IsAny<string>(), It.IsAny<Func<ManagementBaseObject, string>>(), It.IsAny<bool>()))
                .Callback((string query, Func<ManagementBaseObject, string> read, bool log) => queries.Add(query))
                .Returns(new[] { "Tcp", "Sm", "Np" });
            var provider = new Mock<IWmiSqlServerProvider>();
            provider.Setup(p => p.GetWmiObject(It.IsAny<ConnectionInfo>(), It.IsAny<bool>())).Returns(wmi.Object);
            // The factory gets the TCP, shared memory, named pipe and default builders; only TCP
            // and named pipe get the WMI provider.
            var factory = new ServerConnectionFactory(provider.Object, new TcpServerConnectionBuilder(provider.Object),
                new SharedMemoryServerConnectionBuilder(), new NamedPipeServerConnectionBuilder(provider.Object), new DefaultServerConnectionBuilder());
            var info = new ConnectionInfo { ServerName = "127.0.0.1", InstanceName = "INST", UserName = "sa", Password = "pw", Version = SqlServerVersion.Sql2019 };

            // No server listens here: every protocol fails, in the order Tcp, shared memory, named pipe, default.
            var error = Assert.Throws<AggregateException>(() => factory.Create(info, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.Zero, true, true));

            Assert.StartsWith("Failed to connect to the server using all available protocols.", error.Message);
            // Each protocol's failure is wrapped in CannotConnectSqlSpecifiedProtocolException
            // with the same message; the cause stays as its inner exception.
            Assert.All(error.InnerExceptions, e => Assert.Equal("Failed to connect to SQL Server.", Assert.IsType<CannotConnectSqlSpecifiedProtocolException>(e).Message));
            // TCP fails in its WMI port lookup, shared memory and default fail to connect, and
            // named pipe fails with an InvalidOperationException.
            Assert.Equal(new[] { typeof(WmiException), typeof(ConnectionFailureException), typeof(InvalidOperationException), typeof(ConnectionFailureException) },
                error.InnerExceptions.Select(e => e.InnerException.GetType()));
            // The protocol list asks only for enabled protocols of the named instance and is read
            // once during the first attempt.
            Assert.Equal("SELECT * FROM ServerNetworkProtocol WHERE InstanceName = 'INST' AND Enabled = 'True'", Assert.Single(queries));
            // The caller's request to re-establish the WMI connection reaches the protocol lookup.
            provider.Verify(p => p.GetWmiObject(info, true), Times.Once());

            // A second attempt first retries the cached protocols, then reads them again.
            Assert.Throws<AggregateException>(() => factory.Create(info, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(5), TimeSpan.Zero, true, false));
            // The second attempt reads the list once more, giving two queries in all.
            Assert.Equal(2, queries.Count);
        }

        [Fact]
        public void BuildersNameTheServerForTheirProtocol()
        {
            // windows uses Windows authentication on the local default instance MSSQLSERVER; sql
            // uses a SQL login on a remote instance whose name holds a quote.
            var windows = new ConnectionInfo { ServerName = "DB1", InstanceName = "MSSQLSERVER", UseWindowsAuthentication = true, UserName = "u", Password = "p" };
            var sql = new ConnectionInfo { ServerName = "DB1", InstanceName = "O'Brien", UserName = "sa", Password = "pw", IsRemote = true };

            var sharedMemory = new SharedMemoryServerConnectionBuilder().Create(windows, new NetworkProtocolInfo());
            // Shared memory uses the server name alone and a secure login for Windows
            // authentication.
            Assert.Equal(new object[] { "DB1", NetworkProtocol.SharedMemory, true }, new object[] { sharedMemory.ServerInstance, sharedMemory.NetworkProtocol, sharedMemory.LoginSecure });
            var byDefault = new DefaultServerConnectionBuilder().Create(sql, new NetworkProtocolInfo());
            // The default builder joins server and instance as DB1\O'Brien and passes the SQL
            // login and password.
            Assert.Equal(new object[] { @"DB1\O'Brien", false, "sa", "pw" }, new object[] { byDefault.ServerInstance, byDefault.LoginSecure, byDefault.Login, byDefault.Password });
            // A name already resolved for the protocol is reused as is.
            Assert.Equal("DB1,1500", new DefaultServerConnectionBuilder().Create(sql, new NetworkProtocolInfo { ServerNameForConnect = "DB1,1500" }).ServerInstance);

            // A remote TCP connection needs no WMI lookup; a local one fails without a listening port.
            var provider = new Mock<IWmiSqlServerProvider>();
            var wmi = new Mock<IWmi>();
            provider.Setup(p => p.GetWmiObject(It.IsAny<ConnectionInfo>(), It.IsAny<bool>())).Returns(wmi.Object);
            var tcp = new TcpServerConnectionBuilder(provider.Object);
            // Remote, so the TCP builder names server and instance directly.
            Assert.Equal(@"DB1\O'Brien", tcp.Create(sql, new NetworkProtocolInfo()).ServerInstance);
            // The default instance MSSQLSERVER is addressed by the server name alone.
            Assert.Equal("DB1", tcp.Create(new ConnectionInfo { ServerName = "DB1", InstanceName = "MSSQLSERVER", IsRemote = true, UseWindowsAuthentication = true }, new NetworkProtocolInfo()).ServerInstance);
            // Local, so a port has to come from WMI; the mock returns nothing and a WmiException
            // follows.
            Assert.Throws<WmiException>(() => tcp.Create(windows, new NetworkProtocolInfo()));

            string pipeQuery = null;
            // Captures the query text the named pipe builder sends through the Action overload.
            wmi.Setup(w => w.ExecuteQuery(It.IsAny<string>(), It.IsAny<Action<ManagementBaseObject>>(), It.IsAny<bool>()))
                .Callback((string query, Action<ManagementBaseObject> read, bool log) => pipeQuery = query);
            Assert.Throws<InvalidOperationException>(() => new NamedPipeServerConnectionBuilder(provider.Object).Create(sql, new NetworkProtocolInfo()));
            // The quote in the instance name is escaped with a backslash inside the WMI query.
            Assert.Contains(@"InstanceName = 'O\'Brien'", pipeQuery);
        }
    }
}
