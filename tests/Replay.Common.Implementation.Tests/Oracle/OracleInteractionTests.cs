/*
 * Tests the Oracle interaction helpers over an OracleConnection whose static Opening hook gives
 * each opened connection a Responder; Answer matches each command's text against query fragments
 * and returns fixed rows. Helper installs that hook, records each connection in _opened, and
 * builds the helper through OracleInteractionHelperFactory with a mocked IWin32 that maps a path
 * to its first three characters as the volume name. The tests check how instance metadata is
 * filled, the version rule for container databases, the connection strings and the messages for
 * connection failures, and that a host without Oracle registry entries reports no homes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Moq;
using Oracle.ManagedDataAccess.Client;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Oracle.OracleExceptions;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Metadata.Oracle;
using Replay.Common.Implementation.Oracle;
using Xunit;

namespace Replay.Common.Implementation.Tests.Oracle
{
    /// <summary>
    /// Runs over the ODP.NET stand-in, whose connections answer from the rows below; every test
    /// of this class sets the stand-in's static Opening hook, so they stay in one class.
    /// </summary>
    public class OracleInteractionTests : IDisposable
    {
        /// <summary>
        /// Connections opened during one test, in the order they were opened.
        /// </summary>
        private readonly List<OracleConnection> _opened = new List<OracleConnection>();

        private static readonly ConnectionInfo Sid = new ConnectionInfo { HostName = "db1", Port = 1521, InstanceSid = "ORCL", UserName = "sys", Password = "pw" };

        /// <summary>
        /// Clears the static hook so it does not carry into other tests.
        /// </summary>
        public void Dispose() => OracleConnection.Opening = null;

        /// <summary>
        /// The first matching fragment wins, so the order of checks matters; any other query gets
        /// no rows.
        /// </summary>
        private static IEnumerable<object[]> Answer(OracleCommand command, string version)
        {
            var q = command.CommandText;
            // Expects the command to carry exactly one bound parameter.
            object Param() => command.Parameters.Single().Value;
            if (q.Contains("FROM V$INSTANCE")) return new[] { new object[] { 1, "ORCL", version, "OPEN" } };
            if (q.Contains("LOG_MODE")) return new[] { new object[] { 1234567890L, "ORCL", new DateTime(2020, 1, 2), "ARCHIVELOG", "READ WRITE" } };
            // One ACTIVE row is enough for the database to be reported in backup mode.
            if (q.Contains("V$BACKUP")) return new[] { new object[] { 1, "NOT ACTIVE" }, new object[] { 4, "ACTIVE" } };
            if (q.Contains("SELECT CDB")) return new[] { new object[] { "YES" } };
            // Control file size is block size times block count: 16384 × 646 = 10,584,064 bytes.
            if (q.Contains("V$CONTROLFILE")) return new[] { new object[] { @"D:\oradata\control01.ctl", "NO", 16384, DBNull.Value, 646 } };
            if (q.Contains("FROM V$DATAFILE")) return new[] { new object[] { 1, @"D:\oradata\system01.dbf", 8192, 943718400L, "SYSTEM" }, new object[] { 4, @"E:\oradata\users01.dbf", 8192, 5242880L, "RECOVER" } };
            // The first archived log has a null name and is left out; the second gives 204800
            // blocks × 512 bytes = 104,857,600 bytes.
            if (q.Contains("FROM V$ARCHIVED_LOG")) return new[] { new object[] { DBNull.Value, 7L, 10L, 512L }, new object[] { @"G:\arc8.arc", 8L, 204800L, 512L } };
            if (q.Contains("sequence# desc")) return new[] { new object[] { 8L } };
            if (q.Contains("FROM DBA_PDBS a")) return new[] { new object[] { 3, "PDB1", 99L, 77L, "A1B2", "NORMAL", 5L, "READ WRITE" }, new object[] { 2, "PDB$SEED", 98L, 76L, "C3D4", "NORMAL", 5L, "READ ONLY" } };
            // PDB 3 gets file ids 9 and 10; any other id gets 5.
            if (q.Contains("CDB_DATA_FILES")) return Equals(Param(), 3L) ? new[] { new object[] { 9 }, new object[] { 10 } } : new[] { new object[] { 5 } };
            if (q.Contains("select user")) return new[] { new object[] { "SYS" } };
            if (q.Contains("v$pwfile_users")) return Equals(Param(), "SYS") ? new[] { new object[] { "SYS" } } : new object[0][];
            // The row carries 500 ms, which the helper's result does not keep.
            if (q.Contains("scn_to_timestamp")) return Equals(Param(), "4711") ? new[] { new object[] { new DateTime(2024, 5, 6, 7, 8, 9, 500) } } : new object[0][];
            // Free space 2.5 comes back as a base estimate of 3, and a null change count gives an
            // incremental estimate of 0.
            if (q.Contains("dba_free_space")) return new[] { new object[] { 2.5 } };
            if (q.Contains("blocks_changed")) return new[] { new object[] { DBNull.Value } };
            return new object[0][];
        }

        private IOracleInteractionHelper Helper(ConnectionInfo info, string version = "12.2.0.1.0")
        {
            OracleConnection.Opening = c =>
            {
                _opened.Add(c);
                c.Responder = command => Answer(command, version);
            };
            var win32 = new Mock<IWin32>();
            win32.Setup(x => x.GetVolumeNameForVolumeMountPoint(It.IsAny<string>())).Returns((string path) => new VolumeName(path.Substring(0, 3)));
            var factory = new OracleInteractionHelperFactory(new OracleConnectionFactory(), new OracleMetadataRetriever(), win32.Object);
            return factory.Create(info);
        }

        [Fact]
        public void InstanceMetadataIsReadFromTheDatabaseViews()
        {
            var instance = new OracleInstance { Name = "ORCL" };
            using (var helper = Helper(Sid))
            {
                helper.FillOracleInstanceMetadata(instance);
                Assert.True(helper.IsConnectedUnderSysadminPermissions());
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), helper.GetTimeByScn(4711));
                Assert.Equal(3UL, helper.GetEstimatedOracleBaseBackupMaxSize());
                Assert.Equal(0UL, helper.GetEstimatedOracleIncrementalBackupMaxSize());
            }

            // All of these calls share one connection, which is disposed when the helper is.
            var connection = Assert.Single(_opened);
            Assert.Equal("Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db1)(PORT=1521))(CONNECT_DATA=(SID=ORCL)));User Id=sys;Password=pw;DBA Privilege=SYSDBA;", connection.ConnectionString);
            Assert.True(connection.IsDisposed);

            Assert.Equal(InstanceStatus.Open, instance.Status);
            var db = instance.Database;
            Assert.Equal(DatabaseOpenMode.ReadWrite, db.OpenMode);
            Assert.True(db.IsInBackupMode);
            Assert.True(db.IsContainer);
            Assert.Equal(16384L * 646, db.ControlFiles.Single().FileSize);
            Assert.Equal(new[] { OracleDataFileStatus.System, OracleDataFileStatus.NeedsRecover }, db.DataFiles.Select(f => f.Status).ToArray());
            Assert.Equal(@"E:\", db.DataFiles[1].PathVolume.GuidName);
            var archived = Assert.Single(db.ArchiveLogs);
            Assert.Equal(104857600L, archived.FileSize);
            Assert.Equal(8L, db.LastLogFileSequenceNumber);
            Assert.Equal(new[] { "PDB1", "PDB$SEED" }, db.PluggableDatabases.Select(p => p.DatabaseName));
            Assert.Equal(new[] { 9, 10 }, db.PluggableDatabases[0].DatabaseFileIds);
            Assert.True(db.PluggableDatabases[1].IsSeed);
        }

        [Fact]
        public void ContainerDatabasesAreSeenFromOracle12On()
        {
            var retriever = new OracleMetadataRetriever();
            OracleConnection.Opening = c => c.Responder = command => Answer(command, null);
            var connection = new OracleConnection("Data Source=ORCL");
            connection.Open();

            // The CDB query answers YES every time, so the false for 11.2 comes from the version
            // string.
            Assert.True(retriever.IsContainerDatabase(connection, "12.1.0.2.0"));
            Assert.True(retriever.IsContainerDatabase(connection, "19.3.0.0.0"));
            Assert.False(retriever.IsContainerDatabase(connection, "11.2.0.4.0"));
        }

        [Fact]
        public void ConnectStringsAndConnectionFailures()
        {
            string Connect(ConnectionInfo info)
            {
                using (var helper = Helper(info))
                {
                    helper.Connect();
                }
                return _opened.Last().ConnectionString;
            }

            // A service name is used in CONNECT_DATA in place of the SID when both are given.
            Assert.Contains("(CONNECT_DATA=(SERVICE_NAME=orclpdb)));User Id=sys;", Connect(new ConnectionInfo { HostName = "db1", Port = 1522, InstanceSid = "ORCL", InstanceServiceName = "orclpdb", UserName = "sys" }));
            // A TNS alias becomes the data source, and Windows authentication uses "/" with an
            // empty password, ignoring the given user and password.
            Assert.Equal("Data Source=SALES;User Id=/;Password=;DBA Privilege=SYSDBA;", Connect(new ConnectionInfo { InstanceSid = "ORCL", TnsNetworkAlias = "SALES", UseWindowsAuthentication = true, UserName = "sys", Password = "pw" }));

            string Failure(ConnectionInfo info, Exception error)
            {
                var helper = Helper(info);
                // Replaces the recording hook Helper installed with one that records the
                // connection and then fails its opening.
                OracleConnection.Opening = c => { _opened.Add(c); throw error; };
                var thrown = Assert.Throws<InvalidOperationException>(() => helper.Connect());
                // After an OracleException the failed connection must be disposed.
                Assert.True(_opened.Last().IsDisposed || !(error is OracleException));
                return thrown.Message;
            }

            // ORA-01017 and ORA-12541 get their own messages, other Oracle errors pass their text
            // through, and a non-Oracle error gives a general message naming the authentication
            // mode.
            Assert.Equal("Wrong user name or password for Oracle instance 'ORCL' (user 'sys').", Failure(Sid, new OracleException(1017, "ORA-01017")));
            Assert.Equal("No listener answers for Oracle instance 'ORCL' on port 1521. Please ensure that the TNS listener service is running.", Failure(Sid, new OracleException(12541, "ORA-12541")));
            Assert.Equal("ORA-12514: TNS:listener does not currently know of service", Failure(Sid, new OracleException(12514, "ORA-12514: TNS:listener does not currently know of service")));
            Assert.Contains("Windows authentication", Failure(new ConnectionInfo { HostName = "db1", InstanceSid = "ORCL", UseWindowsAuthentication = true }, new OracleException(1017, "ORA-01017")));
            Assert.Equal("Oracle instance 'ORCL' is unavailable for user 'sys' (Oracle authentication).", Failure(Sid, new TimeoutException()));

            // Missing instance name and missing host or TNS name are rejected before any
            // dependency is used, so null dependencies are enough here.
            var factory = new OracleInteractionHelperFactory(null, null, null);
            Assert.Equal(MetadataLocalization.OracleInstanceNameMustBeSpecified, Assert.Throws<ArgumentException>(() => factory.Create(new ConnectionInfo { HostName = "db1" })).Message);
            Assert.Equal(MetadataLocalization.HostNameOrTnsNameMustBeSpecified, Assert.Throws<ArgumentException>(() => factory.Create(new ConnectionInfo { InstanceSid = "ORCL" })).Message);
        }

        [Fact]
        public void WithoutAnOracleRegistryKeyTheHostHasNoHomes()
        {
            // Homes are read from HKLM\SOFTWARE\ORACLE, absent from Mono's file-backed registry here;
            // a home found there would next be matched to its services, which need Windows' SCM.
            var interactor = new OracleInteractor(Mock.Of<IWin32>());
            var service = new OracleMetadataService(Mock.Of<IOracleInteractionHelperFactory>(), interactor);

            Assert.Empty(interactor.GetOracleSummaryInfo());
            var metadata = service.GetOracleMetadata(null);
            Assert.Empty(metadata.Homes);
            Assert.Null(metadata.MetadataError);
            Assert.Equal(OracleHealthStatus.Ok, metadata.HealthStatus);
        }
    }
}
