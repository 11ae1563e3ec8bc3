/*
 * Sends JSON-RPC requests to a server on localhost, with the scheme and port taken from the
 * supplied credentials. The constructor fixes the base address and default headers once. Each
 * operation then builds a dynamic request object with a classname and its parameters and passes it
 * to QuerySingle with a method name. The result is not returned to callers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using Microsoft.Http;
using Replay.Common.Contracts.NetVaultClient;
using Newtonsoft.Json;
using Replay.Common.Implementation.NetVaultClient.Contracts;
namespace Replay.Common.Implementation.NetVaultClient
{
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It's ok")]
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        private readonly NetVaultCredentials _credentials;
        private readonly HttpClient _client;

        private string _sessionCookie;

        private bool _disposed;

        public NetVaultClient(uint id, NetVaultCredentials credentials)
        {
            // A null password is replaced by an empty string before the credentials are stored, so
            // later code never sees null here.
            if (credentials.Password == null)
                credentials.Password = string.Empty;
            _credentials = credentials;
            Id = id;
            // The Uri property reads _credentials, so it must be assigned before the HttpClient is
            // created.
            _client = new HttpClient(Uri);
            _client.DefaultHeaders.Add("Content-Type", "application/json-rpc; charset=utf-8");
            _client.DefaultHeaders.AcceptLanguage.AddString("en-US");
            // Sets the process-wide Json.NET default settings rather than this client's own
            // serializer, so it affects every JsonConvert call in the process, and each new
            // instance replaces the previous handler. Nulls are omitted from serialized requests.
            JsonConvert.DefaultSettings = delegate
                { return new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }; };
        }

        public uint Id { get; private set; }

        public Uri Uri
        {
            get
            {
                var builder = new UriBuilder(
                    _credentials.UseSecureConnection ? "https" : "http",
                    "localhost",
                    _credentials.Port);

                return builder.Uri;
            }
        }


        public void Ping()
        {
            // Ping sends only the class name, with no parameters.
            dynamic target = new ExpandoObject();
            target.classname = "NVBUServer";
            QuerySingle<QueryResult>("Ping", target);
        }

        public void CreateVirtualTypeLibrary(VirtualTapeLibrary library)
        {
            dynamic target = new ExpandoObject();
            target.classname = "NVBUStorageService";
            target.BarCodePrefix = library.BarcodePrefix;
            target.ClientName = library.Machine;
            target.LibraryName = library.Name;
            target.LibraryPath = library.Path;
            // The gigabyte capacity is passed under the plain MediaCapacity field with no
            // conversion.
            target.MediaCapacity = library.MediaCapacityGB;
            target.NumOfDrives = library.DriveCount;
            target.NumOfSlots = library.SlotCount;
            // Both create calls send one target key with the same class name and service id.
            target.targetkeys = new[] { new Core.TargetKey { CreationClassName = "NVBUStorageService", ServiceId = "NVBU-xxxxx" } };

            QuerySingle<QueryResult>("CreateVTL", target);
        }

        public void CreateSingleVirtualDiskDevice(VirtualDiskDevice device)
        {
            dynamic target = new ExpandoObject();
            target.classname = "NVBUStorageService";
            target.BarCodePrefix = device.BarcodePrefix;
            target.ClientName = device.Machine;
            target.DeviceName = device.Name;
            target.DevicePath = device.Path;
            target.MediaCapacity = device.MediaCapacityGB;
            target.targetkeys = new[] { new Core.TargetKey { CreationClassName = "NVBUStorageService", ServiceId = "NVBU-xxxxx" } };
            // The device request matches the library request but has no drive or slot counts.
            QuerySingle<QueryResult>("CreateVirtualDrive", target);
        }
    }
}
