/*
 * Starts s3rver under Node as a child process with a new temporary data folder and a free loopback
 * port for the S3 tests. Before launching, it sets process-wide AWS SDK checksum settings and
 * registers a pipeline customizer, so SDK clients created afterwards send requests that s3rver
 * accepts. Startup is confirmed by polling TCP connects, as in the Azurite fixture. Dispose stops
 * the process and deletes the data folder; the environment and registry changes stay in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Amazon.Runtime;
using Amazon.Runtime.Internal;

namespace Replay.Common.Implementation.Tests.Cloud
{
    /// <summary>
    /// s3rver (a local S3-compatible server, installed into tests/servers by `npm ci`), started on
    /// 127.0.0.1 on a free port with its own data folder; its key pair is S3RVER/S3RVER.
    /// </summary>
    public sealed class S3Server : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// A unique folder per instance keeps each server's stored objects separate.
        /// </summary>
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "s3rver-" + Guid.NewGuid().ToString("N"));

        public S3Server()
        {
            // s3rver understands neither the SDK's default trailing checksums nor aws-chunked bodies.
            Environment.SetEnvironmentVariable("AWS_REQUEST_CHECKSUM_CALCULATION", "when_required");
            Environment.SetEnvironmentVariable("AWS_RESPONSE_CHECKSUM_VALIDATION", "when_required");
            // Resetting the SDK's cached configuration makes the variables set just above take
            // effect.
            FallbackInternalConfigurationFactory.Reset();
            // Deregistering first means a second fixture instance leaves one customizer under this
            // name, not two.
            RuntimePipelineCustomizerRegistry.Instance.Deregister(PlainBodies.Name);
            RuntimePipelineCustomizerRegistry.Instance.Register(new PlainBodies());
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (root != null && !File.Exists(Path.Combine(root, "tests", "servers", "package.json")))
            {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            var script = Path.Combine(root ?? ".", "tests", "servers", "node_modules", "s3rver", "bin", "s3rver.js");
            if (!File.Exists(script))
            {
                throw new InvalidOperationException("s3rver is not installed: run `npm ci` in tests/servers (.ci/run does), with Node.js on PATH.");
            }

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(_directory);
            try
            {
                // Quoting the script and data paths keeps paths that contain spaces as single
                // arguments.
                _process = Process.Start(new ProcessStartInfo("node", $"\"{script}\" -d \"{_directory}\" -a 127.0.0.1 -p {port} --silent --no-vhost-buckets")
                {
                    UseShellExecute = false
                });
            }
            catch (Exception e)
            {
                // Failing to start node, for example when it is not on PATH, is rethrown with a
                // message that says what is needed.
                throw new InvalidOperationException("Node.js (node) is not on PATH; the S3 tests need it to run s3rver.", e);
            }

            Endpoint = "http://127.0.0.1:" + port;
            // This is the same wait as in the Azurite fixture: up to about 200 tries of 100 ms,
            // after which, or once node exits, the SocketException escapes.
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
        }

        public string Endpoint { get; private set; }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.WaitForExit(10000);
            // The folder is deleted only after the exit wait, so node no longer uses its files.
            Directory.Delete(_directory, true);
        }

        /// <summary>
        /// Signs request bodies whole instead of as aws-chunked streams, and names a copy's source
        /// as "bucket/key" unescaped (s3rver does not unescape "%2F").
        /// </summary>
        private sealed class PlainBodies : PipelineHandler, IRuntimePipelineCustomizer
        {
            /// <summary>
            /// The same name serves as the customizer's unique name and as the key for
            /// deregistering it.
            /// </summary>
            public const string Name = "s3rver-plain-bodies";

            public string UniqueName => Name;

            public void Customize(Type serviceClientType, RuntimePipeline pipeline)
            {
                // Each pipeline gets its own handler, placed before the Signer so its changes are
                // in place before the request is signed.
                pipeline.AddHandlerBefore<Signer>(new PlainBodies());
            }

            public override void InvokeSync(IExecutionContext executionContext)
            {
                var request = executionContext.RequestContext.Request;
                request.UseChunkEncoding = false;
                string copySource;
                if (request.Headers.TryGetValue("x-amz-copy-source", out copySource))
                {
                    // For example, "bucket/dir%2Fa.bin" becomes "bucket/dir/a.bin".
                    request.Headers["x-amz-copy-source"] = Uri.UnescapeDataString(copySource);
                }

                // After the request is adjusted, the rest of the pipeline continues with it.
                base.InvokeSync(executionContext);
            }
        }
    }
}
