/*
 * Tests WindowsBackupTaskSchedulerService over the TaskScheduler classes and a PowerShell
 * ScriptHost that answers Windows Server Backup and Server Manager cmdlets from static fields.
 * Service builds the service on metadata with four partitions and one provisioned backup volume,
 * WinBackups on disk 5, which becomes the wbadmin target. One test registers daily, weekly and
 * monthly tasks and reads their task XML back; the other forces and removes the task and maps job,
 * summary and feature answers to backup states. Each test instance resets the scheduler and
 * installs the host in its constructor, and Dispose undoes both along with the BMR flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Xml.Linq;
using Moq;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling;
using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.OperatingSystem.WindowsBackupScheduling;
using TaskScheduler;
using Xunit;

namespace Replay.Common.Implementation.Tests.OperatingSystem
{
    // Over the Task Scheduler stand-in (its folders are read back here) and the PowerShell
    // stand-in, whose host answers as Windows Server Backup's and Server Manager's cmdlets would
    // (the installed host is process-wide, hence one collection with the other PowerShell tests).
    [Collection("PowerShell host")]
    public sealed class WindowsBackupTaskSchedulerServiceTests : IDisposable
    {
        /// <summary>
        /// XML namespace of the task definitions read back from the scheduler folder.
        /// </summary>
        private static readonly XNamespace Task = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        /// <summary>
        /// Runs records each cmdlet call as one line of name and parameters; _policy, _job and
        /// _installed decide the host's answers, and are static because BackupHost reads them.
        /// </summary>
        private static readonly List<string> Runs = new List<string>();
        private static object _policy, _job;
        private static bool _installed = true;

        public WindowsBackupTaskSchedulerServiceTests()
        {
            TaskSchedulerClass.Reset();
            ScriptHost.Install<BackupHost>();
            // The BMR flag is set for every test and cleared again in Dispose.
            ApplianceModelConfiguration.IsBmrEnabled = true;
        }

        public void Dispose()
        {
            ScriptHost.Uninstall();
            TaskSchedulerClass.Reset();
            ApplianceModelConfiguration.IsBmrEnabled = false;
        }

        private sealed class BackupHost : ScriptHost
        {
            public override IEnumerable<object> Invoke(ScriptInvocation invocation)
            {
                // Single() makes any invocation carrying more than one command fail the test.
                var command = invocation.Commands.Single();
                Runs.Add(string.Join(" ", new[] { command.CommandText }.Concat(command.Parameters.Select(p => "-" + p.Name + " " + p.Value))));
                switch (command.CommandText)
                {
                    // With _policy null Get-WBPolicy returns no objects, while Get-WBJob returns
                    // _job even when it is null.
                    case "Get-WBPolicy": return new[] { _policy }.Where(p => p != null);
                    case "Get-WBJob": return new[] { _job };
                    case "Get-WBSummary": return new[] { new { LastBackupTarget = @"W:\" } };
                    case "Get-WindowsFeature": return new[] { new { Name = "Windows-Server-Backup", Installed = _installed } };
                    case "Install-WindowsFeature": return new[] { new { Success = true, RestartNeeded = "Yes", ExitCode = "SuccessRestartRequired" } };
                    default: return new object[0];
                }
            }
        }

        private static WindowsBackupTaskSchedulerService Service()
        {
            // Builds a partition summary on the given disk number with a file system label and its
            // access paths.
            MsftPartitionSummary Partition(uint disk, string label, params string[] paths)
            {
                var partition = new MsftPartitionSummary { DiskNumber = disk, VolumeSummary = new MsftVolumeSummary { FileSystemLabel = label } };
                paths.ToList().ForEach(partition.AccessPaths.Add);
                return partition;
            }

            var disk = new MsftDiskSummary();
            disk.PartitionSummaries.Add(Partition(0, "OS", @"C:\", @"\\?\Volume{os}\"));
            disk.PartitionSummaries.Add(Partition(1, "RECOVERY", @"\\?\Volume{rec}\"));
            disk.PartitionSummaries.Add(Partition(2, "Repository_1", @"E:\", @"\\?\Volume{e}\"));
            // Disk number 5 matches WinBackups' DiskSystemNumber, which is how the backup target
            // resolves to \\?\Volume{w}\.
            disk.PartitionSummaries.Add(Partition(5, "WinBackups", @"W:\", @"\\?\Volume{w}\"));
            var metadata = new Mock<IApplianceMetadataService>();
            metadata.Setup(m => m.GetMsftDisksSummary()).Returns(new MsftDiskSummaryCollection { disk });
            metadata.Setup(m => m.GetAllStorageVolumesSummary()).Returns(new StorageVolumeSummaryCollection(
                new[] { new StorageVolumeSummary { Name = "WinBackups", DiskSystemNumber = 5 } }));
            var provisioning = new ProvisioningVolumesConfiguration();
            provisioning.BackupVolumes.Add(new ProvisioningVolume { StorageVolumeName = "WinBackups" });
            var raid = new Mock<IRaidVirtualDiskService>();
            raid.Setup(r => r.ReadProvisioningConfiguration()).Returns(provisioning);
            return new WindowsBackupTaskSchedulerService(raid.Object, metadata.Object);
        }

        private static WindowsBackupScheduleTaskConfiguration Schedule(WindowsBackupTaskType type, params string[] volumes)
        {
            // The schedule always falls on Monday with a fixed UTC time and uses VssCopy, which
            // appears as -vssCopy in the arguments.
            var schedule = new WindowsBackupScheduleTaskConfiguration
            {
                BackupTaskType = type, DayOfWeek = DayOfWeek.Monday, BackupDateTimeUtc = new DateTime(2027, 3, 17, 2, 30, 0, DateTimeKind.Utc)
            };
            schedule.BackupConfiguration.BackupVssType = BackupVssType.VssCopy;
            volumes.ToList().ForEach(schedule.BackupConfiguration.AdditionalVolumesToInclude.Add);
            return schedule;
        }

        /// <summary>
        /// Exactly one task must be in the folder, so a new schedule has to replace the previous
        /// one rather than add another.
        /// </summary>
        private static RegisteredTask Registered() => Assert.Single(TaskSchedulerClass.Folders[@"\DL Appliance"].Tasks);

        [Fact]
        public void SchedulesWbadminWithTheTargetAndVolumesAndReadsThemBack()
        {
            var service = Service();
            // The last step, shadow copy redirection, takes the root of Environment.SystemDirectory, which is "" on Mono.
            Assert.Throws<ArgumentException>(() => service.CreateBackupTask(Schedule(WindowsBackupTaskType.Daily, @"E:\")));

            XElement definition = XDocument.Parse(Registered().Xml).Root;
            string arguments = definition.Descendants(Task + "Arguments").Single().Value;
            // Worked trace: the target is the WinBackups volume on disk 5; the includes are the
            // requested E:\ plus the OS and RECOVERY volumes, all written as volume GUID paths.
            Assert.Equal(@"start backup -quiet -backupTarget:\\?\Volume{w}\  -vssCopy -allCritical -systemState -include:\\?\Volume{e}\,\\?\Volume{os}\,\\?\Volume{rec}\", arguments);
            Assert.Equal("wbadmin.exe", definition.Descendants(Task + "Command").Single().Value);
            // The StartBoundary holds the local time of the UTC schedule.
            Assert.Equal(new DateTime(2027, 3, 17, 2, 30, 0, DateTimeKind.Utc).ToLocalTime(), DateTime.Parse(definition.Descendants(Task + "StartBoundary").Single().Value, CultureInfo.InvariantCulture));

            var readBack = new WindowsBackupConfiguration();
            foreach (string step in new[] { "ObtainTargetVolumeFromArguments", "ObtainIncludeVolumeListFromArguments" })
            {
                typeof(WindowsBackupTaskSchedulerService).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { arguments, readBack });
            }

            // Reading back maps GUID paths to drive letters where a partition has one; RECOVERY
            // has none, so its GUID path stays.
            Assert.Equal(new[] { @"\\?\Volume{w}\", @"W:\" }, new[] { readBack.TargetBackupVolume, readBack.TargetBackupVolumePrettyPrint });
            Assert.Equal(new[] { @"E:\", @"C:\", @"\\?\Volume{rec}\" }, readBack.AdditionalVolumesToIncludePrettyPrint);

            // Weekly and monthly schedules replace the daily one; both keep running past their start.
            Assert.Throws<ArgumentException>(() => service.CreateBackupTask(Schedule(WindowsBackupTaskType.Weekly)));
            definition = XDocument.Parse(Registered().Xml).Root;
            Assert.Single(definition.Descendants(Task + "DaysOfWeek").Elements(Task + "Monday"));
            DateTime start = DateTime.Parse(definition.Descendants(Task + "StartBoundary").Single().Value, CultureInfo.InvariantCulture);
            Assert.All(definition.Descendants(Task + "EndBoundary"), end => Assert.True(DateTime.Parse(end.Value, CultureInfo.InvariantCulture) > start));
            Assert.Throws<ArgumentException>(() => service.CreateBackupTask(Schedule(WindowsBackupTaskType.Monthly)));
            // A monthly schedule runs on day 1.
            Assert.Equal("1", XDocument.Parse(Registered().Xml).Root.Descendants(Task + "Day").Single().Value);

            var noDay = Schedule(WindowsBackupTaskType.Weekly);
            noDay.DayOfWeek = null;
            // A weekly schedule without a day of week is rejected.
            Assert.Throws<WindowsBackupSchedulerException>(() => service.CreateBackupTask(noDay));
            _policy = new { Schedule = "21:00" };
            try
            {
                // Once Get-WBPolicy returns a policy with its own schedule, creating a task is
                // refused and the last backup summary reports Other.
                Assert.Throws<InvalidOperationException>(() => service.CreateBackupTask(Schedule(WindowsBackupTaskType.Daily)));
                Assert.Equal(WindowsBackupState.Other, service.GetLastBackupSummary().BackupState);
            }
            finally
            {
                _policy = null;
            }
        }

        [Fact]
        public void ForcesTheTaskAndSummarizesTheJobs()
        {
            var service = Service();
            // Forcing fails while no task is registered.
            Assert.Throws<WindowsBackupSchedulerException>(() => service.ForceBackupTask());
            Assert.Throws<ArgumentException>(() => service.CreateBackupTask(Schedule(WindowsBackupTaskType.Daily)));
            service.ForceBackupTask();
            // Forcing runs the registered task once.
            Assert.Equal(1, Registered().RunCount);
            Registered().State = _TASK_STATE.TASK_STATE_RUNNING;
            // A task already in the running state cannot be forced again.
            Assert.Throws<WindowsBackupSchedulerException>(() => service.ForceBackupTask());
            service.RemoveBackupTasks();
            Assert.Empty(TaskSchedulerClass.Folders[@"\DL Appliance"].Tasks);

            Runs.Clear();
            _job = new { JobType = "Backup", StartTime = "2027-03-17T02:30:00Z", EndTime = "2027-03-17T03:10:00Z", HResult = "0" };
            var summary = service.GetLastBackupSummary();
            // DateTime equality compares ticks and ignores Kind, so this checks that EndTime keeps
            // the UTC clock value of the job's end.
            Assert.Equal(new object[] { WindowsBackupState.Success, @"W:\", new DateTime(2027, 3, 17, 3, 10, 0) },
                new object[] { summary.BackupState, summary.BackupLocation, summary.EndTime });
            Assert.Equal(DateTimeKind.Utc, service.GetCurrentBackupJob().StartTime.Kind);
            // The order shows a summary checks the feature, the policy and the previous job before
            // the summary, and the current job is a separate Get-WBJob call.
            Assert.Equal(new[] { "Get-WindowsFeature", "Get-WBPolicy", "Get-WBJob -Previous 1", "Get-WBSummary", "Get-WBJob" }, Runs);

            // A nonzero HResult marks the job as failed.
            _job = new { JobType = "Backup", HResult = "-2147024784", ErrorDescription = "There is not enough space on the disk." };
            Assert.Equal(WindowsBackupState.Failed, service.GetLastBackupSummary().BackupState);
            // A job of type None means no backup is configured.
            _job = new { JobType = "None" };
            Assert.Equal(WindowsBackupState.NotConfigured, service.GetLastBackupSummary().BackupState);

            // Installed: nothing to do; missing: it is installed.
            Assert.Equal(WindowsServerBackupFeatureInstallationStatus.FeatureCurrentlyInstalled, service.GetWindowsServerBackupFeatureDetails().Status);
            // With the feature missing the summary reports NoBackupFeature, and asking for the
            // feature details installs it.
            _installed = false;
            try
            {
                Assert.Equal(WindowsBackupState.NoBackupFeature, service.GetLastBackupSummary().BackupState);
                Assert.Equal(WindowsServerBackupFeatureInstallationStatus.SuccessRestartNeeded, service.GetWindowsServerBackupFeatureDetails().Status);
                Assert.Equal("Install-WindowsFeature -Name Windows-Server-Backup", Runs.Last());
            }
            finally
            {
                _installed = true;
                _job = null;
            }
        }
    }
}
