/*
 * Tests PowerShellInteractor, PowerShellWrapper, PowerShellExecutionService, PowerShellSerializer
 * and PowerShellConfigurationWriter. An installed ScriptHost subclass records every
 * ScriptInvocation in the static Runs list and supplies the output, so each test can inspect the
 * runspace, commands and parameters the code built. xUnit creates the class for each test and
 * disposes it afterwards, so Dispose resets the host and the list between tests. The tests cover
 * local and remote runspaces, error wrapping, snap-in selection, a first-boot script that runs
 * once with its status saved, attribute-driven mapping of output onto typed objects, and where
 * settings are written in a restored registry hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.PowerShellExecution;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Common.Implementation.Tests.PowerShellExecution
{
    // The PowerShell stand-in hands each run to the installed ScriptHost, which says what
    // PowerShell would output; the hosts also serve the "PowerShellSandbox" AppDomain.
    [Collection("PowerShell host")]
    public sealed class PowerShellRunnerTests : IDisposable
    {
        /// <summary>
        /// The list is static because the installed host, not this test instance, adds to it.
        /// Clearing it in Dispose lets Runs.Single() count only the current test's runs.
        /// </summary>
        private static readonly List<ScriptInvocation> Runs = new List<ScriptInvocation>();

        public void Dispose()
        {
            // Removing the host matters for the next test: the snap-in test checks the no-host
            // failure first.
            ScriptHost.Uninstall();
            Runs.Clear();
        }

        private sealed class EchoHost : ScriptHost
        {
            /// <summary>
            /// Only names ending in ".E2010" load, so the snap-in chosen at 276 is the first
            /// candidate that does.
            /// </summary>
            public override bool HasSnapIn(string name) => name.EndsWith(".E2010", StringComparison.Ordinal);

            public override IEnumerable<object> Invoke(ScriptInvocation invocation)
            {
                Runs.Add(invocation);
                var command = invocation.Commands[0];
                // A "throw" script puts an ErrorRecord in the invocation's error list and returns
                // no output, so failure is reported the way PowerShell's error stream reports it,
                // not by an exception.
                if (command.CommandText.StartsWith("throw", StringComparison.Ordinal))
                {
                    invocation.Errors.Add(new ErrorRecord(new IOException("disk gone"), "E1", ErrorCategory.NotSpecified, "D:"));
                    return new object[0];
                }

                // The result echoes the runspace's single snap-in name (null without a
                // RunspaceConfiguration) and the first parameter's value, so callers can see which
                // snap-in and which argument were used.
                var snapIn = invocation.Runspace.RunspaceConfiguration?.SnapInNames.Single();
                return new object[] { new { SnapIn = snapIn, Identity = command.Parameters.FirstOrDefault()?.Value } };
            }
        }

        [Fact]
        public void ScriptFromFileRunsOutOfProcessWithItsParametersAndFailuresComeBackWrapped()
        {
            ScriptHost.Install<EchoHost>();
            var script = Path.GetTempFileName();
            try
            {
                File.WriteAllText(script, "param($Name) Write-Output $Name");
                var interactor = new PowerShellInteractor();
                // With the remote flag false the run is still out of process; the second call
                // passes true and gets a WSManConnectionInfo.
                interactor.RunPowerShellScriptFromFile(script, new Dictionary<string, object> { { "Name", "vm1" } }, false, CancellationToken.None);

                var run = Runs.Single();
                Assert.True(run.Runspace.IsOutOfProcess);
                Assert.True(run.Commands[0].IsScript);
                Assert.Equal("param($Name) Write-Output $Name", run.Commands[0].CommandText);
                Assert.Equal("vm1", run.Commands[0].Parameters.Single(p => p.Name == "Name").Value);
                // Output is piped through Out-String with Width 2048.
                Assert.Equal("Out-String", run.Commands[1].CommandText);
                Assert.Equal(2048, run.Commands[1].Parameters.Single(p => p.Name == "Width").Value);

                File.WriteAllText(script, "throw 'x'");
                var error = Assert.Throws<PowerShellExecutionException>(() => interactor.RunPowerShellScriptFromFile(script, null, true, CancellationToken.None));
                Assert.IsType<WSManConnectionInfo>(Runs.Last().Runspace.ConnectionInfo);
                // The error chain is PowerShellExecutionException, then AggregateException, then a
                // single InvalidOperationException. Its message formats the error text and
                // category info, and it keeps the original IOException as its inner exception.
                var inner = Assert.IsType<InvalidOperationException>(((AggregateException)error.InnerException).InnerExceptions.Single());
                Assert.StartsWith("Error message: disk gone" + Environment.NewLine + "CategoryInfo: NotSpecified: (D::String) [], IOException", inner.Message);
                Assert.IsType<IOException>(inner.InnerException);
            }
            finally
            {
                File.Delete(script);
            }
        }

        [Fact]
        public void ExchangeCmdletRunsInTheSandboxWithTheFirstSnapInThatLoads()
        {
            var interactor = new PowerShellInteractor();
            // With no host installed no snap-in loads, so the call fails before running anything.
            var error = Assert.Throws<NotSupportedException>(() => interactor.RunSingleCmdletForExchange("Get-Mailbox", null));
            Assert.Equal("Can't load Microsoft Exchange snap-in to PowerShell session.", error.Message);

            ScriptHost.Install<EchoHost>();
            var result = interactor.RunSingleCmdletForExchange("Get-Mailbox", new Dictionary<string, object> { { "Identity", "bob" } }, new[] { "SnapIn", "Identity" });

            // The result is keyed by the requested property names, each read from the cmdlet's
            // output object.
            Assert.Equal(new Dictionary<string, object> { { "SnapIn", "Microsoft.Exchange.Management.PowerShell.E2010" }, { "Identity", "bob" } }, result);
            // Static fields are kept per AppDomain, so recordings made in the sandbox domain fill
            // that domain's Runs, not this one.
            Assert.Empty(Runs); // it ran in the sandbox domain

            // Naming the snap-in explicitly in PowerShellWrapper returns the raw PSObject, whose
            // Identity property carries the parameter value.
            var mailbox = PowerShellWrapper.RunPowerShellScriptWithSingleResult<PSObject>("Get-Mailbox", new Dictionary<string, object> { { "Identity", "ann" } }, "Microsoft.Exchange.Management.PowerShell.E2010");
            Assert.Equal("ann", mailbox.Properties["Identity"].Value);
        }

        [Fact]
        public void ExportedVmRunsItsFirstBootScriptOnceAndKeepsItsOtherSettings()
        {
            ScriptHost.Install<EchoHost>();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            try
            {
                var configuration = new ConfigurationService(Path.Combine(folder, "settings"));
                // The FirstBootAfterExport status is what makes the service run the first-boot
                // script at all.
                configuration.WriteSingleSetting("PowerShell", new PowerShellConfiguration
                {
                    ScriptsDirectory = folder, IsRunInRemoteRunspace = true, MachineStatusInfo = MachineStatus.FirstBootAfterExportForVmMachine
                });
                File.WriteAllText(Path.Combine(folder, "Run-On-Exported-VM-First-Boot.ps1"), "Set-NetworkAdapter");
                var service = new PowerShellExecutionService(new PowerShellInteractor(), configuration);

                // The second identical call runs nothing; Runs.Single() below fails if the script
                // runs twice.
                service.RunPowerShellScriptOnExportedVM(ScriptName.RunOnExportedVmFirstBoot, null, false, CancellationToken.None);
                service.RunPowerShellScriptOnExportedVM(ScriptName.RunOnExportedVmFirstBoot, null, false, CancellationToken.None);

                var run = Runs.Single();
                Assert.Equal("Set-NetworkAdapter", run.Commands[0].CommandText);
                // IsRunInRemoteRunspace true in the stored settings selects a WSMan runspace.
                Assert.IsType<WSManConnectionInfo>(run.Runspace.ConnectionInfo);
                var stored = configuration.ReadSingleSettingOrDefault<PowerShellConfiguration>("PowerShell", () => null);
                // After the run the status advances to Passed and is written back, while the other
                // stored settings are kept as they were.
                Assert.Equal(MachineStatus.PassedFirstBootAfterExportForVmMachine, stored.MachineStatusInfo);
                Assert.Equal(folder, stored.ScriptsDirectory);
                Assert.True(stored.IsRunInRemoteRunspace);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Properties are mapped by the name in PowerShellProperty. Targets and TargetList share a
        /// name to show that both an array and a List are filled. NotMapped has no attribute, so it
        /// stays null even though the output has a property of that name.
        /// </summary>
        public sealed class BackupSummary
        {
            [PowerShellProperty("LastBackupResultHR")]
            public int Result { get; set; }

            [PowerShellProperty("NextBackupTime")]
            public DateTime Next { get; set; }

            [PowerShellProperty("Kind")]
            public DayOfWeek Day { get; set; }

            [PowerShellProperty("Targets")]
            public Target[] Targets { get; set; }

            [PowerShellProperty("Targets")]
            public List<Target> TargetList { get; set; }

            public string NotMapped { get; set; }
        }

        public sealed class Target
        {
            [PowerShellProperty("Label")]
            public string Label { get; set; }
        }

        private sealed class SummaryHost : ScriptHost
        {
            public override IEnumerable<object> Invoke(ScriptInvocation invocation)
            {
                Runs.Add(invocation);
                var summary = new PSObject();
                summary.Properties.Add(new PSNoteProperty("LastBackupResultHR", -2147024784));
                summary.Properties.Add(new PSNoteProperty("NextBackupTime", new DateTime(2024, 5, 6, 21, 0, 0)));
                // A string value is converted to the enum by name.
                summary.Properties.Add(new PSNoteProperty("Kind", "Monday"));
                // Nested plain objects with a Label are converted into Target instances for both
                // collection properties.
                summary.Properties.Add(new PSNoteProperty("Targets", new object[] { new { Label = "E:" }, new { Label = "F:" } }));
                summary.Properties.Add(new PSNoteProperty("NotMapped", "x"));
                return new[] { summary };
            }
        }

        [Fact]
        public void CommandOutputIsMappedOntoTypedObjects()
        {
            ScriptHost.Install<SummaryHost>();

            var output = PowerShellWrapper.RunPowerShellCommandWithSingleResult<PSObject>("Get-WBSummary", null, "WindowsServerBackup");
            var summary = PowerShellSerializer.ParsePowerShellObject<BackupSummary>(output);

            // A module name passed to the wrapper is imported through InitialSessionState, not
            // loaded as a snap-in.
            Assert.Equal(new[] { "WindowsServerBackup" }, Runs.Single().Runspace.InitialSessionState.ImportedModules);
            Assert.Equal("Get-WBSummary", Runs.Single().Commands.Single().CommandText);
            Assert.Equal(-2147024784, summary.Result);
            Assert.Equal(new DateTime(2024, 5, 6, 21, 0, 0), summary.Next);
            Assert.Equal(DayOfWeek.Monday, summary.Day);
            Assert.Equal(new[] { "E:", "F:" }, summary.Targets.Select(t => t.Label));
            Assert.Equal(new[] { "E:", "F:" }, summary.TargetList.Select(t => t.Label));
            Assert.Null(summary.NotMapped);
        }

        [Fact]
        public void ConfigurationGoesIntoTheSoftwareHiveOfTheRestoredWindowsFolder()
        {
            var postprocessor = new Mock<IP2VPostprocessor>();
            var settings = new PowerShellConfiguration();

            // The expected hive path drops the drive and joins the Windows folder name with
            // System32\config\SOFTWARE. The mount point, key AppRecovery\Agent and value name
            // "PowerShell" are passed through unchanged.
            new PowerShellConfigurationWriter(postprocessor.Object).WriteConfiguration("/mnt/c", settings, OperatingSystemFamily.Windows10, ProcessorArchitecture.x64, Path.Combine("C:", "WINNT"));

            postprocessor.Verify(p => p.WriteRestoredAgentRegistrySettings("/mnt/c", @"AppRecovery\Agent", Path.Combine("WINNT", @"System32\config\SOFTWARE"), "PowerShell",
                settings, OperatingSystemFamily.Windows10, ProcessorArchitecture.x64));
        }
    }
}
