/*
 * Builds dynamic ExpandoObject queries for storage devices and sends them through the client's
 * QuerySingle and QueryData helpers. Adding a device sends one request that names either a drive
 * or a library. The two lookup methods send "get" requests for a given client machine. Every query
 * sets a classname and sets updates to "none".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Replay.Common.Implementation.NetVaultClient.Core;
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Common.Contracts;

namespace Replay.Common.Implementation.NetVaultClient
{
    /// <summary>
    /// Used to interact with remote servers.
    /// It initiates a service on Client side and interacts with it via NVBUClient proxy.
    /// </summary>
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        /// <inheritdoc/>
        public void AddDeviceToServer(Contracts.StorageDevice device)
        {
            dynamic query = new global::System.Dynamic.ExpandoObject();
            query.classname = "NVBUStorageService";
            query.DeviceType = device.DeviceType;
            query.MachineName = device.MachineName;
            string method;
            // A non-blank DeviceName selects the drive call. Otherwise LibraryName is sent with
            // the library call, so a device with both names is added as a drive, and one with
            // neither is sent as a library with a blank Name.
            if (!string.IsNullOrWhiteSpace(device.DeviceName))
            {
                query.Name = device.DeviceName;
                method = "AddDriveToServer";
            }
            else
            {
                query.Name = device.LibraryName;
                method = "AddLibraryToServer";
            }

            query.updates = "none";

            // SerialNumber is attached only when it is non-blank, so the property is left out
            // rather than sent empty.
            if (!string.IsNullOrWhiteSpace(device.SerialNumber))
            {
                query.SerialNumber = device.SerialNumber;
            }

            // Only "PhysicalDrive" types, matched case-insensitively, get a ShareList holding one
            // entry with the local machine's name.
            if (string.Equals(device.DeviceType, "PhysicalDrive", StringComparison.OrdinalIgnoreCase))
            {
                dynamic args = new global::System.Dynamic.ExpandoObject();
                args.ClientName = global::System.Environment.MachineName;
                query.ShareList = new dynamic[] { args };
            }

            query.targetkeys = new Core.TargetKey[]
            {
                new Core.TargetKey()
                {
                    CreationClassName = "NVBUStorageService",
                    ServiceId = "NVBU-xxxx",
                },
            };

            // The returned QueryResult is discarded.
            this.QuerySingle<QueryResult>(method, query);
        }

        /// <inheritdoc/>
        public IEnumerable<StorageDevice> GetAvailableStorageDevices(string machine)
        {
            dynamic query = new global::System.Dynamic.ExpandoObject();
            query.classname = "NVBUAvailableStorageDevice";

            query.ClientName = machine;
            query.updates = "none";

            IEnumerable<StorageDevice> result = this.QueryData<StorageDevice>("get", query);
            return result;
        }

        /// <inheritdoc/>
        public IEnumerable<StorageDevice> GetAvailableDrive(string machine, string deviceType = null)
        {
            dynamic query = new global::System.Dynamic.ExpandoObject();
            query.classname = "NVBUAvailableDrive";

            query.ClientName = machine;
            query.updates = "none";

            // A blank deviceType leaves the DeviceType property off the query entirely.
            if (!string.IsNullOrWhiteSpace(deviceType))
            {
                query.DeviceType = deviceType;
            }

            IEnumerable<StorageDevice> result = this.QueryData<StorageDevice>("get", query);
            return result;
        }
    }
}
