/*
 * Tests OracleMetadataService against Moq doubles. The interactor returns one home summary. The
 * helper factory builds a fresh helper for each ConnectionInfo it is given, and that helper's
 * FillOracleInstanceMetadata runs a test callback, so each test decides what every instance looks
 * like. The tests check several things: TNS_ADMIN is pointed at the home's network\admin folder
 * only while instances are filled, aliases are read from tnsnames.ora, and credentials are matched
 * per instance or replaced by Windows authentication. They also check that instance failures are
 * recorded and that instance states are folded into one health flag. Credential verification is
 * checked to demand sysdba rights.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Oracle.OracleExceptions;
using Replay.Common.Implementation.Metadata.Oracle;
using Replay.Common.Implementation.Oracle;
using Xunit;
using H = Replay.Common.Contracts.Metadata.Oracle.Enums.OracleHealthStatus;

namespace Replay.Common.Implementation.Tests.Oracle
{
    public class OracleMetadataServiceTests
    {
        /// <summary>
        /// Every instance starts running with its VSS writer running, so health tests only see what
        /// they degrade. The fixed home name is the key GetTnsNames is queried with.
        /// </summary>
        private static OracleHomeSummary Home(string path, params string[] instances)
        {
            var home = new OracleHomeSummary { Name = "OraDb19Home1", HomePath = path, IsTnsListenerRunning = true, Instances = new OracleInstanceSummaryCollection() };
            foreach (var name in instances)
            {
                home.Instances.Add(new OracleInstanceSummary { Name = name, IsRunning = true, IsVssWriterServiceRunning = true });
            }
            return home;
        }

        /// <summary>
        /// The Returns lambda receives the ConnectionInfo passed to Create, so the callback learns
        /// which connection the service chose for the instance it is filling.
        /// </summary>
        private static OracleMetadataService Service(OracleHomeSummary home, Action<ConnectionInfo, OracleInstance> fill)
        {
            var interactor = new Mock<IOracleInteractor>();
            interactor.Setup(x => x.GetOracleSummaryInfo()).Returns(new OracleHomeSummaryCollection { home });
            var factory = new Mock<IOracleInteractionHelperFactory>();
            factory.Setup(x => x.Create(It.IsAny<ConnectionInfo>())).Returns((ConnectionInfo info) =>
            {
                var helper = new Mock<IOracleInteractionHelper>();
                // fill runs inside FillOracleInstanceMetadata, so anything it throws reaches the
                // service as that instance's failure.
                helper.Setup(x => x.FillOracleInstanceMetadata(It.IsAny<OracleInstance>())).Callback((OracleInstance i) => fill(info, i));
                return helper.Object;
            });
            return new OracleMetadataService(factory.Object, interactor.Object);
        }

        /// <summary>
        /// This is the state the service rates as healthy: open, read-write, archive-log. Rate
        /// applies it to every instance before altering B.
        /// </summary>
        private static void Open(OracleInstance instance)
        {
            instance.Status = InstanceStatus.Open;
            instance.Database = new OracleDatabase { LogMode = LogMode.ArchiveLog, OpenMode = DatabaseOpenMode.ReadWrite };
        }

        [Fact]
        public void MetadataGathersEachHomeWithItsTnsAliasesAndInstanceCredentials()
        {
            // A unique folder keeps runs from sharing a tnsnames.ora; it is deleted in the finally
            // block.
            var root = Path.Combine(Path.GetTempPath(), "orahome-" + Guid.NewGuid().ToString("N"));
            var admin = Path.Combine(root, "network", "admin");
            Directory.CreateDirectory(admin);
            // The file mixes a comment line, a multi-line entry and an indented one-line dotted
            // entry. The assertion at 83 expects only ORCL and SALES.EXAMPLE.COM, so comments and
            // nested parenthesised lines yield no alias.
            File.WriteAllText(Path.Combine(admin, "tnsnames.ora"),
                "# aliases\r\nORCL =\r\n  (DESCRIPTION =\r\n    (ADDRESS = (HOST = db1)(PORT = 1521))\r\n  )\r\n\r\n  SALES.EXAMPLE.COM=(DESCRIPTION=(ADDRESS=(HOST=db2)))\r\n");
            var seen = new Dictionary<string, ConnectionInfo>();
            string tnsAdmin = null;
            var service = Service(Home(root, "ORCL", "TEST"), (info, instance) =>
            {
                seen[instance.Name] = info;
                // Reading the variable inside the callback captures its value during the fill. The
                // test expects the home's network\admin there and the earlier value once the call
                // returns.
                tnsAdmin = Environment.GetEnvironmentVariable("TNS_ADMIN");
                // TEST throws before Open, so it stays unopened and gets an error recorded while
                // ORCL succeeds.
                if (instance.Name == "TEST")
                {
                    throw new InvalidOperationException("ORA-01034: ORACLE not available");
                }
                Open(instance);
            });
            // Only SID "orcl" on host db1 has credentials. ORCL matching it shows the SID compare
            // ignores case, and TEST, having none, should connect to this machine with Windows
            // authentication.
            var credentials = new MetadataCredentials { OracleCredentials = new OracleCredentials { InstancesCredentials = new InstanceCredentialsCollection
            {
                new InstanceCredentials { InstanceSid = "orcl", HostName = "db1", UserName = "sys" },
            } } };
            var before = Environment.GetEnvironmentVariable("TNS_ADMIN");
            try
            {
                var metadata = service.GetOracleMetadata(credentials);

                var home = Assert.Single(metadata.Homes);
                Assert.Equal(admin, tnsAdmin);
                Assert.Equal(before, Environment.GetEnvironmentVariable("TNS_ADMIN"));
                Assert.Equal(new[] { "ORCL", "SALES.EXAMPLE.COM" }, service.GetTnsNames("OraDb19Home1"));
                Assert.Empty(service.GetTnsNames("OtherHome"));

                Assert.Equal("db1", seen["ORCL"].HostName);
                Assert.Equal(Environment.MachineName, seen["TEST"].HostName);
                Assert.True(seen["TEST"].UseWindowsAuthentication);

                Assert.Equal(root, home.Instances[0].OracleHomePath);
                Assert.Null(home.Instances[0].MetadataError);
                Assert.Contains("ORA-01034", home.Instances[1].MetadataError.Message);
                // One failed instance is enough to rate the whole result as
                // NoAccessToDatabaseInformation, even though ORCL is healthy.
                Assert.Equal(H.NoAccessToDatabaseInformation, metadata.HealthStatus);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public async Task HealthRatesTheWorstStateOfAllInstances()
        {
            // Rate opens both A and B, then lets fill change only B. Passing running false marks
            // B's summary as stopped. Null credentials are accepted and push every instance onto
            // the fallback connection.
            H Rate(Action<OracleInstance> fill, bool running = true)
            {
                var home = Home(Path.GetTempPath(), "A", "B");
                home.Instances[1].IsRunning = running;
                return Service(home, (info, instance) => { Open(instance); if (instance.Name == "B") fill(instance); }).GetOracleMetadata(null).HealthStatus;
            }

            Assert.Equal(H.Ok, Rate(i => { }));
            // Flags combine: a stopped instance with no database reports both InstanceIsNotRunning
            // and NoAccessToDatabaseInformation.
            Assert.Equal(H.InstanceIsNotRunning | H.NoAccessToDatabaseInformation, Rate(i => i.Database = null, false));
            Assert.Equal(H.DatabaseIsInBackupMode | H.MinorIssuesDetected, Rate(i => { i.Database.IsInBackupMode = true; i.Database.LogMode = LogMode.NoArchiveLog; }));
            // A read-only database without archive logging yields DatabaseIsNotAvailable alone, so
            // the minor no-archive flag seen at 113 is not added in this case.
            Assert.Equal(H.DatabaseIsNotAvailable, Rate(i => { i.Database.OpenMode = DatabaseOpenMode.ReadOnly; i.Database.LogMode = LogMode.NoArchiveLog; }));
            Assert.Equal(H.DatabaseIsNotAvailable, Rate(i => i.Status = InstanceStatus.Mounted));

            // When reading the home summaries throws, the async call still returns metadata. The
            // exception message is in MetadataError, health is ApplicationError, and the summary
            // call gives an empty Homes collection rather than throwing.
            var failing = new Mock<IOracleInteractor>();
            failing.Setup(x => x.GetOracleSummaryInfo()).Throws(new UnauthorizedAccessException("registry"));
            var service = new OracleMetadataService(Mock.Of<IOracleInteractionHelperFactory>(), failing.Object);
            var metadata = await service.GetOracleMetadataAsync(null);
            Assert.Equal("registry", metadata.MetadataError.Message);
            Assert.Equal(H.ApplicationError, metadata.HealthStatus);
            Assert.Empty((await service.GetOracleSummaryMetadataAsync(null)).Homes);
        }

        [Fact]
        public void CredentialCheckNeedsASysdbaLogin()
        {
            var helper = new Mock<IOracleInteractionHelper>();
            ConnectionInfo connected = null;
            var factory = new Mock<IOracleInteractionHelperFactory>();
            // The callback keeps the last ConnectionInfo so the test can check that the TNS alias
            // is passed on to the helper.
            factory.Setup(x => x.Create(It.IsAny<ConnectionInfo>())).Callback((ConnectionInfo c) => connected = c).Returns(helper.Object);
            var service = new OracleMetadataService(factory.Object, Mock.Of<IOracleInteractor>());
            var credentials = new InstanceCredentials { InstanceSid = "ORCL", TnsNetworkAlias = "SALES", UserName = "scott", PasswordDecrypted = "tiger" };

            Assert.False(service.VerifyInstanceCredentials(null));
            helper.Setup(x => x.IsConnectedUnderSysadminPermissions()).Returns(true);
            Assert.True(service.VerifyInstanceCredentials(credentials));
            Assert.Equal("SALES", connected.TnsNetworkAlias);

            helper.Setup(x => x.IsConnectedUnderSysadminPermissions()).Returns(false);
            // Missing sysadmin rights raise OracleConnectionFailedException with the localized
            // message instead of returning false.
            var error = Assert.Throws<OracleConnectionFailedException>(() => service.VerifyInstanceCredentials(credentials));
            Assert.Equal(OracleLocalization.CurrentUserDoesNotHaveSysAdminPermissions, error.Message);
            // Two Dispose calls match the two verifications that reached the helper. The null
            // check adds none, and the throwing check still disposes its helper.
            helper.Verify(x => x.Dispose(), Times.Exactly(2));
        }
    }
}
