/*
 * Starts Azurite's blob service as a Node.js child process for the Azure provider tests and
 * exposes credentials that point at it. The constructor walks up from the test's base directory to
 * the folder holding tests/servers/package.json and checks that the Azurite script is installed.
 * It then reserves a free loopback port, launches node on that port and polls with TCP connects
 * until the server accepts. Dispose kills the process if it is still running and waits for it to
 * exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;

namespace Replay.Common.Implementation.Tests.Cloud
{
    /// <summary>
    /// Azurite's blob service (a local Azure Storage emulator, installed into tests/servers by
    /// `npm ci`), started on 127.0.0.1 on a free port, in memory; its one account is
    /// devstoreaccount1 with the emulator's well-known key.
    /// </summary>
    public sealed class AzuriteServer : IDisposable
    {
        private readonly Process _process;

        public AzuriteServer()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Each pass drops one trailing directory level; at the filesystem root
            // GetDirectoryName returns null, which ends the loop and makes the script path fall
            // back to the current directory.
            while (root != null && !File.Exists(Path.Combine(root, "tests", "servers", "package.json")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            var script = Path.Combine(root ?? ".", "tests", "servers", "node_modules", "azurite", "dist", "src", "blob", "main.js");
            if (!File.Exists(script))
            {
                throw new InvalidOperationException("azurite is not installed: run `npm ci` in tests/servers (.ci/run does), with Node.js on PATH.");
            }

            // Binding to port 0 makes the OS pick a free port; the listener is stopped again so
            // node can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _process = Process.Start(new ProcessStartInfo("node", $"\"{script}\" --blobHost 127.0.0.1 --blobPort {port} --inMemoryPersistence --silent --skipApiVersionCheck --loose")
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            });
            // Waits up to about 200 tries of 100 ms (around 20 s). Once the tries run out or node
            // has exited, the filter no longer matches and the SocketException escapes the
            // constructor.
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        break;
                    }
                }
                catch (SocketException) when (i < 200 && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }

            // The endpoint uses path-style addressing, so the account name follows the host and
            // port in the URL.
            Credentials = new WindowsAzureCredentials
            {
                Protocol = "http",
                AccountName = "devstoreaccount1",
                AccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==",
                ServiceEndpoint = "http://127.0.0.1:" + port + "/devstoreaccount1"
            };
        }

        public WindowsAzureCredentials Credentials { get; private set; }

        public void Dispose()
        {
            // Kill is called only on a live process, and WaitForExit is capped at 10 s so Dispose
            // cannot hang.
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.WaitForExit(10000);
        }
    }
}
