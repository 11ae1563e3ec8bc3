/*
 * Builds VddkApiFactory instances for other tests, wired to a real configuration service on disk,
 * real string status writers and a mocked process runner. Each call to VddkApis writes fresh proxy
 * settings and returns a new factory. All of its runners add their processes to one shared list,
 * which Dispose later walks. The constructor writes the proxy executable and its config file, and
 * only Dispose removes them, so every lab must be disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Client;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.Implementation.Utilities.StatusWriter;
using Replay.Common.Implementation.Virtualization.VddkApi;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;

namespace Replay.Common.Implementation.Tests.Vddk
{
    /// <summary>
    /// What an export's disk library needs here: VMwareProxy.Service.exe beside the library (tests
    /// using it join the "VMwareProxy.Service.exe" collection), a fake process runner that starts
    /// "sleep" for the proxy process, reports a port and signals the start event, and a temp folder
    /// for the settings and, through the client factory's stand-in, the disks (a server's datastores
    /// under it). Disposing kills the processes and deletes the files.
    /// </summary>
    internal sealed class VddkProxyLab : IDisposable
    {
        /// <summary>
        /// The executable is placed beside the assembly that holds VddkApiProxy.
        /// </summary>
        private readonly string _proxyExe = Path.Combine(Path.GetDirectoryName(typeof(VddkApiProxy).Assembly.Location), "VMwareProxy.Service.exe");
        /// <summary>
        /// Holds every "sleep" process started by any runner of any factory this lab made.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();

        public VddkProxyLab()
        {
            // Folder is set by its property initializer before this body runs, so it already holds
            // the new temp path.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(_proxyExe, "stand-in");
            File.WriteAllText(_proxyExe + ".config", "<configuration/>");
        }

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public IVddkApiFactory VddkApis(string datastoresFolder = null)
        {
            var configuration = new ConfigurationService(Path.Combine(Folder, "settings"));
            // The 10-second start timeout leaves time for the runner to signal, and the 0.3-second
            // stop timeout keeps shutdown short.
            configuration.WriteSingleSetting("VMProxy", new VMwareProxyServiceConfiguration
            {
                StartTimeout = TimeSpan.FromSeconds(10), StopTimeout = TimeSpan.FromSeconds(0.3), HostAddress = "127.0.0.1"
            });
            var statusWriters = new Mock<IStatusWriterFactory>();
            statusWriters.Setup(f => f.Create(It.IsAny<System.Text.StringBuilder>(), It.IsAny<System.Text.StringBuilder>()))
                .Returns((System.Text.StringBuilder output, System.Text.StringBuilder error) => new StatusWriterString(output, error));
            var runners = new Mock<IProcessRunnerFactory>();
            runners.Setup(f => f.Create(It.IsAny<ProcessStartInfo>(), It.IsAny<IStatusWriter>(), false, false))
                .Returns((ProcessStartInfo info, IStatusWriter writer, bool errors, bool start) =>
                {
                    var runner = new Mock<IProcessRunner>();
                    runner.Setup(r => r.Start()).Callback(() =>
                    {
                        // "sleep" must be on the PATH; it gives the runner a real, live process id
                        // to report.
                        _processes.Add(Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }));
                        writer.WriteStatus("Listening. Port: 5120");
                        // OpenExisting throws if no event with that name exists, so the event
                        // named by the first space-separated argument must be created before
                        // Start.
                        EventWaitHandle.OpenExisting(info.Arguments.Split(' ')[0]).Set();
                    });
                    // Last() is evaluated when ProcessId is read, so it gives the most recent
                    // process started by any runner, not necessarily this one's.
                    runner.Setup(r => r.ProcessId).Returns(() => _processes.Last().Id);
                    return runner.Object;
                });
            // Disks go under datastoresFolder when one is given, and under Folder otherwise.
            return new VddkApiFactory(configuration, Mock.Of<ICertificateService>(), new CommonClientFactory(datastoresFolder ?? Folder), runners.Object,
                statusWriters.Object, Mock.Of<IServicesContainer>(s => s.ShutdownCancellationToken == CancellationToken.None));
        }

        public void Dispose()
        {
            // Only processes still running are killed; then the executable, its config and the
            // whole temp folder are deleted.
            _processes.Where(p => !p.HasExited).ToList().ForEach(p => p.Kill());
            File.Delete(_proxyExe);
            File.Delete(_proxyExe + ".config");
            Directory.Delete(Folder, true);
        }
    }
}
