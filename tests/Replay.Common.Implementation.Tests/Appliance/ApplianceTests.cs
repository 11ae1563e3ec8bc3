/*
 * Runs the appliance log collection and the OpenManage client against the local file system, the
 * Mono registry and shell scripts placed where the client looks for its tools. The first test lets
 * the collector run until its services step throws, then checks the files written by the steps
 * before it. The second test points the registry at a private folder in a second application
 * domain. It runs the client there through OmsaHost and checks the logs, the arguments and the
 * controller list that the scripts produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Moq;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Appliance;
using Xunit;

namespace Replay.Common.Implementation.Tests.Appliance
{
    public class ApplianceTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form gives each test instance its own folder, so runs don't see each
        /// other's files.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "appliance-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit creates one instance per test, so every test gets a fresh empty folder, and
        /// Dispose deletes it with everything inside.
        /// </summary>
        public ApplianceTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void CollectsRegistryAndProcessesAfterCleaningUpAndStopsAtTheFirstFailingStep()
        {
            // The static model name is read by the collector and names its working folder under
            // the given directory, which is why the test builds the path to that folder from the
            // same name.
            ApplianceModelConfiguration.ServerModelName = "DL4300";
            var work = Path.Combine(_dir, "DL4300");
            Directory.CreateDirectory(work);
            // A file left from an earlier run; the assertion after the call shows the collector
            // empties its working folder before collecting.
            File.WriteAllText(Path.Combine(work, "stale.log"), "old run");
            var collector = new ApplianceLogsCollector(Mock.Of<IWmiFactory>(), Mock.Of<IOpenManageCommunicationClient>());

            // Mono has no service control manager: the services table is the step that fails here.
            Assert.Throws<NotImplementedException>(() => collector.CollectApplianceLogs(_dir));

            Assert.False(File.Exists(Path.Combine(work, "stale.log")));
            // The test machine has no appliance key, so the registry step writes its not-found
            // message instead of values.
            Assert.Contains(@"Registry entries not found at: SOFTWARE\AppRecovery\Appliance", File.ReadAllText(Path.Combine(work, "Registry", "PV_registry.log")));
            var self = Process.GetCurrentProcess();
            // Each process line ends with the id and the name, each after three tabs, so the test
            // looks for the line of the test process itself.
            Assert.Contains(File.ReadAllLines(Path.Combine(work, "ProcsNSvcs", "ProcsNSvsc.log")), l => l.EndsWith("\t\t\t" + self.Id + "\t\t\t" + self.ProcessName));
            // The services step throws before any archive is made, so no zip is left in the
            // directory.
            Assert.Empty(Directory.GetFiles(_dir, "*.zip"));
        }

        [Fact]
        public void ReadsControllersAndWritesLogsThroughTheOmsaToolsTheRegistryNames()
        {
            // The client builds the tool paths as oma\bin\*.exe under the install path read from
            // the registry, so the scripts go in that layout under the test folder.
            var bin = Path.Combine(_dir, "oma", "bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(_dir, "controllers.xml"),
                "<OMA><Controllers><DCStorageObject><Name>PERC H730</Name><ControllerNum>0</ControllerNum><ObjStatus>2</ObjStatus><TreeStatus>3</TreeStatus></DCStorageObject>" +
                "<DCStorageObject><Name>PERC H830</Name><ControllerNum>1</ControllerNum></DCStorageObject><DCStorageObject><ControllerNum>2</ControllerNum></DCStorageObject></Controllers></OMA>");
            // Stand-ins for omreport.exe and omconfig.exe (Mono maps the '\' of oma\bin\*.exe to '/').
            File.WriteAllText(Path.Combine(bin, "omreport.exe"), "#!/bin/sh\ncase \"$*\" in\n\"storage controller -fmt xml\") cat " + _dir + "/controllers.xml;;\n\"system cmdlog\") exit 1;;\n*) echo \"log of $*\";;\nesac\n");
            // Writes the arguments it got to a file so the test can check the exact omconfig
            // command line.
            File.WriteAllText(Path.Combine(bin, "omconfig.exe"), "#!/bin/sh\necho \"$*\" > " + _dir + "/omconfig.args\n");
            // The scripts must be executable before the client starts them; the wait is capped at
            // 30 seconds.
            Process.Start("chmod", "+x " + bin + "/omreport.exe " + bin + "/omconfig.exe").WaitForExit(30000);
            var logs = Path.Combine(_dir, "logs");
            Directory.CreateDirectory(logs);

            // HKLM comes from MONO_REGISTRY_PATH, read once per application domain at its first use:
            // this domain's stays as it is, a new domain gets a registry in the temp folder.
            Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Torritix Computer Corporation")?.Dispose();
            // Only a domain that first touches the registry after this point picks up the private
            // registry folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_dir, "registry"));
            // Reusing this domain's setup lets the new domain load the test assembly and OmsaHost.
            var domain = AppDomain.CreateDomain("omsa", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // OmsaHost is a MarshalByRefObject, so the returned proxy runs Install and Run
                // inside the new domain and uses its registry.
                var host = (OmsaHost)domain.CreateInstanceAndUnwrap(typeof(OmsaHost).Assembly.FullName, typeof(OmsaHost).FullName);
                host.Install(_dir);
                // Cleared as soon as the domain is set up so nothing else in this process reads
                // it; the finally clears it again in case Install throws.
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                // ObjStatus 2 and TreeStatus 3 come back as Ok and NonCritical, and the controller
                // with no status elements reads Unknown Unknown. The third entry has no name and
                // is left out.
                Assert.Equal("PERC H730 0 Ok NonCritical|PERC H830 1 Unknown Unknown", host.Run(logs));
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null);
                AppDomain.Unload(domain);
            }

            Assert.Equal("storage controller action=exportlog controller=1", File.ReadAllText(Path.Combine(_dir, "omconfig.args")).Trim());
            // The script exits with 1 for "system cmdlog", and no file for that log appears among
            // the three.
            Assert.Equal(new[] { "alertlog.txt", "esmlog.txt", "postlog.txt" }, Directory.GetFiles(logs).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("log of system esmlog", File.ReadAllText(Path.Combine(logs, "esmlog.txt")).Trim());
        }

        /// <summary>
        /// Runs in the second domain so the registry key and the client both use the private
        /// registry.
        /// </summary>
        public class OmsaHost : MarshalByRefObject
        {
            public void Install(string path)
            {
                using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix Computer Corporation\OpenManage\Applications\SystemsManagement"))
                    key.SetValue("InstallPath", path);
            }

            /// <summary>
            /// Exports the controller log for controller 1 first, then writes the system logs into
            /// the given folder, then joins the parsed controllers with "|".
            /// </summary>
            public string Run(string logs)
            {
                var client = new OpenManageCommunicationClient();
                client.CreatePercLogForControllerBy("1");
                client.CreateOpenManageSystemLogs(logs);
                return string.Join("|", client.GetStorageControllerDetails().Select(c => c.Name + " " + c.ControllerNumber + " " + c.ObjectStatus + " " + c.TreeStatus));
            }
        }
    }
}
