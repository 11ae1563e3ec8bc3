/*
 * Tests the SQL attachability check at two levels. A Runner subclass feeds the base runner
 * instances and databases from a dictionary and fakes the file path analysis: the database named
 * "missing" gets its data file put in the missed list, every other one in the found list, all
 * under the root M:\. Mocked SQL helpers are picked per instance name: DOWN refuses to connect and
 * USER lacks sysadmin rights, and a mocked check helper fails only for "broken". The second test
 * drives DatabaseAttachabilityCheckHelper directly and checks that it attaches a temporary copy
 * under a generated name and cleans that copy up.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Sql;
using Replay.Common.Implementation.Sql.AttachabilityCheck;
using Xunit;

namespace Replay.Common.Implementation.Tests.Sql
{
    public class AttachabilityCheckTests
    {
        private sealed class Runner : AttachabilityCheckRunner
        {
            /// <summary>
            /// Databases per instance; its keys serve both Run and SelectInstances.
            /// </summary>
            public readonly Dictionary<InstanceBase, DatabaseBase[]> Databases = new Dictionary<InstanceBase, DatabaseBase[]>();

            /// <summary>
            /// The last two base constructor arguments are passed as null.
            /// </summary>
            public Runner(ISqlInteractionHelperFactory helpers, IDatabaseAttachabilityCheckHelperFactory checks) : base(helpers, checks, null, null)
            {
            }

            /// <summary>
            /// Drives the base class's per-instance check between the running and finished states,
            /// with credentials naming the instance, user "sa" and version Sql2019.
            /// </summary>
            public void Run()
            {
                SetRunningState();
                foreach (var instance in Databases.Keys)
                {
                    CheckInstanceDatabases(instance, new InstanceCredentials { InstanceName = instance.Name, UserName = "sa" }, SqlServerVersion.Sql2019, CancellationToken.None);
                }
                SetFinishedState();
            }

            protected override IEnumerable<InstanceBase> SelectInstances() => Databases.Keys;

            protected override IEnumerable<DatabaseBase> SelectDatabases(InstanceBase instance) => Databases[instance];

            /// <summary>
            /// For database "ok" this adds M:\ok.mdf to databaseFilePaths; for "missing" it adds
            /// M:\missing.mdf to missedFiles; the mounted root is always M:\.
            /// </summary>
            protected override void AnalyzeDatabaseFilePhysicalPaths(InstanceBase instance, DatabaseBase database, ICollection<string> databaseFilePaths, ICollection<string> missedFiles, HashSet<string> mountedRootPaths)
            {
                (database.Name == "missing" ? missedFiles : databaseFilePaths).Add(@"M:\" + database.Name + ".mdf");
                mountedRootPaths.Add(@"M:\");
            }
        }

        /// <summary>
        /// Adds a log file M:\name.ldf unless withLog is false, and sets the availability replica
        /// role given.
        /// </summary>
        private static DatabaseBase Db(string name, AvailabilityReplicaRole? role = null, bool withLog = true)
        {
            var database = new DatabaseBase { Name = name, AvailabilityReplicaRole = role };
            if (withLog)
            {
                database.LogFiles.Add(new LogFile { Path = @"M:\" + name + ".ldf" });
            }
            return database;
        }

        [Fact]
        public void RunnerRecordsTheOutcomeOfEachInstanceAndDatabase()
        {
            var helpers = new Dictionary<string, Mock<ISqlInteractionHelper>>();
            var helperFactory = new Mock<ISqlInteractionHelperFactory>();
            helperFactory.Setup(f => f.Create(It.IsAny<ConnectionInfo>(), It.IsAny<TimeSpan>(), It.IsAny<bool>(), It.IsAny<TimeSpan>(), It.IsAny<TimeSpan>(), It.IsAny<bool>()))
                .Returns((ConnectionInfo info, TimeSpan a, bool b, TimeSpan c, TimeSpan d, bool e) => helpers[info.InstanceName].Object);
            foreach (var name in new[] { "GOOD", "DOWN", "USER" })
            {
                helpers[name] = new Mock<ISqlInteractionHelper>();
                // Every helper reports sysadmin rights except USER's.
                helpers[name].Setup(h => h.IsConnectedUnderSysadminPermissions()).Returns(name != "USER");
            }
            helpers["DOWN"].Setup(h => h.Connect()).Throws(new InvalidOperationException("refused"));
            var check = new Mock<IDatabaseAttachabilityCheckHelper>();
            // Only "broken" throws, and only when called with 2, 10 and 160; the check of any
            // other database returns normally.
            check.Setup(c => c.CheckDatabase("broken", It.IsAny<string>(), It.IsAny<ISqlInteractionHelper>(), It.IsAny<IEnumerable<string>>(), It.IsAny<CancellationToken>(),
                2, 10, 160, It.IsAny<IEnumerable<string>>())).Throws(new DatabaseAttachabilityCheckFailedException("attach failed"));
            var checkFactory = new Mock<IDatabaseAttachabilityCheckHelperFactory>();
            checkFactory.Setup(f => f.Create()).Returns(check.Object);
            var runner = new Runner(helperFactory.Object, checkFactory.Object);
            // One expected outcome each: ok passes, nolog fails for lack of a log file, replica is
            // skipped as a secondary, missing fails for its missed file, and broken fails with the
            // check helper's message.
            runner.Databases[new InstanceBase { Name = "GOOD" }] = new[] { Db("ok"), Db("nolog", withLog: false), Db("replica", AvailabilityReplicaRole.Secondary), Db("missing"), Db("broken") };
            runner.Databases[new InstanceBase { Name = "DOWN" }] = new[] { Db("a") };
            runner.Databases[new InstanceBase { Name = "USER" }] = new[] { Db("b") };

            runner.Run();

            var status = runner.GetStatus();
            Assert.Equal(AttachabilityCheckState.Finished, status.State);
            Assert.All(status.Instances, i => Assert.Equal(AttachabilityCheckState.Finished, i.State));
            // Instances are expected in insertion order GOOD, DOWN, USER; the connection failure
            // keeps both the exception and a reason text.
            Assert.Equal("refused", status.Instances[1].FailureException.Message);
            Assert.StartsWith("Failed to connect to SQL Server instance.", status.Instances[1].FailureReason);
            Assert.Equal("User does not have the system administrator server role on the SQL Server instance.", status.Instances[2].FailureReason);
            var databases = status.Instances[0].Databases;
            Assert.All(databases, d => Assert.Equal(AttachabilityCheckState.Finished, d.State));
            // The skipped replica has no failure reason, so its entry is null like the passing
            // one.
            Assert.Equal(new[] { null, "Attachability check failed because no log file were found.", null, "Attachability check failed because missing file for dataBase", "attach failed" },
                databases.Select(d => d.FailureReason));
            Assert.Equal("The availability group database is not in the primary role.", databases[2].SkipReason);
            Assert.Equal(new[] { false, false, false, true, false }, databases.Select(d => d.IsDatabaseFileMissed));
            // The check for ok must get instance GOOD, that instance's helper, the single data
            // file path found by the analysis, and 2, 10 and 160.
            check.Verify(c => c.CheckDatabase("ok", "GOOD", helpers["GOOD"].Object, new[] { @"M:\ok.mdf" }, CancellationToken.None, 2, 10, 160, It.IsAny<IEnumerable<string>>()));
        }

        [Fact]
        public void CheckDatabaseAttachesATemporaryCopyAndCleansItUp()
        {
            var helper = new Mock<ISqlInteractionHelper>();
            var attached = new List<string>();
            // Records each attach as the database name, then '|', then the comma-joined file list.
            helper.Setup(h => h.Attach(It.IsAny<string>(), It.IsAny<StringCollection>()))
                .Callback((string name, StringCollection files) => attached.Add(name + "|" + string.Join(",", files.Cast<string>())));
            // Replication is reported as in use, so the copy is expected to have replication
            // removed.
            helper.Setup(h => h.IsDatabaseUsedForReplication(It.IsAny<string>())).Returns(true);
            var checker = new DatabaseAttachabilityCheckHelper();
            var files = new[] { @"M:\Data\sales.mdf", @"M:\Data\sales.ldf" };

            // Runs with 2, 0 and 160 and the mounted root M:\.
            checker.CheckDatabase("sales", "INST", helper.Object, files, CancellationToken.None, 2, 0, 160, new[] { @"M:\" });

            var copy = Assert.Single(attached).Split('|');
            // The copy is named "AA-", the database name, "-" and a 36-character GUID form, so it
            // never reuses the source database's name.
            Assert.Matches("^AA-sales-[0-9a-f-]{36}$", copy[0]);
            // The copy is attached from the same files, in the same order.
            Assert.Equal(string.Join(",", files), copy[1]);
            helper.Verify(h => h.RemoveReplication(copy[0]));
            helper.Verify(h => h.TakeDatabaseOffline(copy[0]));
            helper.Verify(h => h.Detach(copy[0]));

            // A failed attach of a system database is reported after the copy is dropped instead of detached.
            helper.Setup(h => h.Attach(It.IsAny<string>(), It.IsAny<StringCollection>())).Throws(new InvalidOperationException("no"));
            // From here every attach throws and every database is reported as a system database.
            helper.Setup(h => h.IsSystemDatabase(It.IsAny<string>())).Returns(true);
            var error = Assert.Throws<DatabaseAttachabilityCheckFailedException>(() =>
                checker.CheckDatabase("master", "INST", helper.Object, files, CancellationToken.None, 0, 0, 160, new[] { @"M:\" }));
            Assert.Equal("Attachability check for the database master failed on instance INST due to an error", error.Message);
            helper.Verify(h => h.DropDatabase(It.Is<string>(n => n.StartsWith("AA-master-"))));
            // Detach stays at one call in all, the sales copy's, so the failed master copy was
            // dropped and not detached.
            helper.Verify(h => h.Detach(It.IsAny<string>()), Times.Once());
        }
    }
}
