/*
 * Drives NetVaultServiceFactory and its client against a JSON-RPC server on a free loopback port,
 * which each test instance starts and Dispose closes. Serve parses each posted request, copies the
 * SessionCookie header into it as "cookie", records it in _calls and writes back what Answer
 * chooses. Answer accepts only the password "secret" at Logon, then requires the cookie it hands
 * out, and otherwise replies from _answers. Each test fills _answers first, makes its calls, then
 * checks the results and the recorded requests through Params.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Replay.Common.Contracts.NetVaultClient;
using Replay.Common.Implementation.NetVaultClient;
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Common.Implementation.NetVaultClient.Core;
using Xunit;

namespace Replay.Common.Implementation.Tests.NetVaultClient
{
    public class NetVaultClientTests : IDisposable
    {
        // Answers of the JSON-RPC server this test runs on localhost, by method or by "method classname".
        readonly Dictionary<string, object> _answers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each request in arrival order, with its cookie; locked because Serve runs on a pool
        /// thread.
        /// </summary>
        readonly List<JObject> _calls = new List<JObject>();
        readonly HttpListener _listener = new HttpListener();
        readonly int _port;

        public NetVaultClientTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://localhost:" + _port + "/");
            _listener.Start();
            // Not awaited; the loop ends when GetContextAsync throws after Dispose closes the
            // listener.
            Task.Run(Serve);
        }

        public void Dispose() => _listener.Close();

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                // Null when the header is absent, which Answer treats as not logged on.
                request["cookie"] = context.Request.Headers["SessionCookie"];
                lock (_calls) _calls.Add(request);
                var answer = JObject.FromObject(Answer(request));
                answer["jsonrpc"] = "2.0";
                // Echoing the request id lets the client pair the answer with its call.
                answer["id"] = request["id"];
                var body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Checks run in order: no method gives -32600, and Logon returns a cookie only for the
        /// password secret, otherwise -32001. Every other call needs that cookie, Logoff always
        /// succeeds, and anything else gets its canned objects or -32601.
        /// </summary>
        object Answer(JObject request)
        {
            var method = (string)request["method"];
            var p = request["params"];
            if (method == null) return Error(-32600, "Invalid Request");
            if (method == "Logon")
                return (string)p["PasswordDecrypted"] == "secret" ? new { result = new[] { new { SessionCookie = "c00kie" } } } : Error(-32001, "Access denied");
            if ((string)request["cookie"] != "c00kie") return Error(-32001, "Not logged on");
            if (method == "Logoff") return new { result = new[] { new { Success = true } } };
            // The key "method classname" is tried before the bare method, so two Get calls for
            // different classes can receive different objects; the dictionary ignores case, so
            // "get NVBUActiveSession" matches whatever casing the client sends.
            return _answers.TryGetValue(method + " " + p["classname"], out var result) || _answers.TryGetValue(method, out result)
                ? new { result = new { Objects = result } } : Error(-32601, "Method not found");
        }

        static object Error(int code, string message) => new { error = new { code, message } };

        /// <summary>
        /// Points the client at this test's port with user admin.
        /// </summary>
        NetVaultCredentials Credentials(string password) => new NetVaultCredentials { UserName = "admin", Password = password, Port = _port };

        /// <summary>
        /// Parameters of the most recent recorded call with that method name.
        /// </summary>
        JToken Params(string method) => _calls.Last(c => (string)c["method"] == method)["params"];

        [Fact]
        public void LogsOnCreatesAVirtualLibraryAndListsDevicesWithTheirDrives()
        {
            _answers["Ping"] = new[] { new { Success = true } };
            _answers["CreateVTL"] = new[] { new { Success = true } };
            // The second library has an empty name and no drives; it is expected to come back as
            // the standalone-drives device.
            _answers["Get NVBUDeviceLibrary"] = new object[]
            {
                new { LibraryId = "L1", LibraryName = "Lib1", DriveCount = 1, SlotCount = 8, Bays = new[] { "1" }, LibraryStatus = "Online" },
                new { LibraryName = "", DriveCount = 0, Bays = new[] { "1", "2" }, LibraryStatus = "Offline" }
            };
            // D1 belongs to Lib1 by name; D2 is not a library drive.
            _answers["Get NVBUDeviceDrive"] = new object[]
            {
                new { Bay = "1", LibDrive = true, LibraryName = "Lib1", DriveId = "D1", MediaID = "M1", Status = "Online" },
                new { Bay = "2", LibDrive = false, DriveId = "D2", Status = "Offline" }
            };
            var factory = new NetVaultServiceFactory();

            // A rejected Logon gives false instead of an exception.
            Assert.False(factory.ValidateCredentials(Credentials("wrong")));
            Assert.True(factory.ValidateCredentials(Credentials("secret")));
            List<TapeDevice> devices;
            using (var service = factory.Create(Credentials("secret")))
            {
                service.CreateVirtualTape(new CreateVirtualTape { DisplayName = "VTL", Location = "/vtl", BarcodePrefix = "AB", DriveCount = 2, SlotCount = 10, MediaCapacity = 100 });
                devices = service.GetTapeDevices().ToList();
            }

            // A failed Logon; then Logon, Ping and Logoff for validation; then Logon, CreateVTL,
            // the library and drive Gets, and Logoff when the service is disposed. The failed
            // Logon gets no Logoff.
            Assert.Equal(new[] { "Logon", "Logon", "Ping", "Logoff", "Logon", "CreateVTL", "Get", "Get", "Logoff" }, _calls.Select(c => (string)c["method"]));
            Assert.Equal("admin", (string)_calls[0]["params"]["UserName"]);
            Assert.All(_calls.Skip(2), c => Assert.Equal("2.0", (string)c["jsonrpc"]));
            var vtl = Params("CreateVTL");
            Assert.Equal("VTL", (string)vtl["LibraryName"]);
            // DriveCount is sent as NumOfDrives.
            Assert.Equal(2, (int)vtl["NumOfDrives"]);
            Assert.Equal("{\"CreationClassName\":\"NVBUStorageService\",\"ServiceID\":\"NVBU-xxxxx\"}", vtl["targetkeys"][0].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Equal("c00kie", (string)Params("Logoff")["SessionCookie"]);

            // Built from LibraryName, DriveCount 1 and SlotCount 8.
            Assert.Equal("Tape Library: Lib1 (drives: 1, slots: 8)", devices[0].DisplayName);
            Assert.Equal(DeviceStatus.Online, devices[0].Status);
            Assert.Equal("M1", devices[0].Drives.Single().MediaId);
            Assert.Equal(TapeDeviceClass.Standalone, devices[1].DeviceClass);
            // The count is 2, the number of bays on the nameless library, and of the drives only
            // D2, the non-library one, is attached.
            Assert.Equal("Standalone Drives: 2", devices[1].DisplayName);
            Assert.Equal(new[] { "D2" }, devices[1].Drives.Select(d => d.DriveId));
        }

        [Fact]
        public void CreatesAndRunsJobsBrowsesPluginsAndFailsOnAnErrorAnswer()
        {
            // Plugin list with names and type numbers; the job requests below have to carry these
            // numbers as PluginID.
            _answers["GetPITMethods"] = new[] { new { Success = true, Tree = new[] { new { Name = "File System", Type = 1099000 }, new { Name = "NetVault Databases", Type = 1010000 } } } };
            _answers["CreateBackupJob"] = new[] { new { Success = true, JobID = 42 } };
            _answers["RunNow"] = new[] { new { Success = true, Instance = 7 } };
            // Both sessions have instance 7; progress for job 42, instance 7 is expected to be
            // 1234, the value of session "s 2a 7", not "s 2b 7".
            _answers["get NVBUActiveSession"] = new[] { new { sessionid = "s 2b 7", datamoved = 1 }, new { sessionid = "s 2a 7", datamoved = 1234 } };
            // A three-level tree: host, then C:, then Data.
            _answers["ExecutePITMethod"] = new[] { new { Success = true, Tree = new { TreeData = new[] {
                new { Path = "host", Type = 1004013, Nodes = new[] { new { Path = "C:", Type = 1004003, Nodes = new[] { new { Path = "Data", Type = 5 } } } } } } } } };

            using (var client = NetVaultServiceFactory.CreateClient(Credentials("secret")))
            {
                // With a null third argument the request carries the default target set, the File
                // System plugin's number and JobID -1.
                Assert.Equal(42, client.CreateBackupJob("job", "sel", null));
                var job = Params("CreateBackupJob");
                Assert.Equal("Default Backup Target Options", (string)job["TargetSet"]);
                Assert.Equal(1099000, (int)job["PluginID"]);
                Assert.Equal(-1, (int)job["JobID"]);
                // A metadata job uses the other plugin's number.
                Assert.Equal(42, client.CreateBackupMetadataJob("meta", "catalog", "ts", "Daily"));
                Assert.Equal(1010000, (int)Params("CreateBackupJob")["PluginID"]);
                Assert.Equal(7, client.RunJob(42));
                Assert.Equal(1234, client.GetTransferProgress(42, 7));

                // The browse request nests the plugin name under the machine name in Path.
                var tree = client.BrowsePluginHierarchy("host", client.GetPlugin(1099000));
                var sent = _calls.Last()["params"]["Path"][0];
                Assert.Equal("host", (string)sent["Path"]);
                Assert.Equal("File System", (string)sent["Nodes"][0]["Path"]);
                Assert.Equal("host", tree.MachineName);
                // Called before ParentNode and FullPath are read; the last node from Flatten is
                // the deepest one, Data.
                tree.TreeData.BuildPaths();
                var data = tree.TreeData.Flatten().Last();
                Assert.Equal("C:", data.ParentNode.Path);
                // On Windows this is C:\Data, joined with the platform separator.
                Assert.Equal(Path.Combine("C:" + Path.DirectorySeparatorChar, "Data"), data.FullPath);

                // AbortJob has no canned answer, so the server replies -32601, which the client
                // throws as a NetVaultException with MethodNotFound.
                var error = Assert.Throws<NetVaultException>(() => client.AbortJob(42, 7));
                Assert.Equal(ResultCodes.MethodNotFound, error.Code);
            }
        }
    }
}
