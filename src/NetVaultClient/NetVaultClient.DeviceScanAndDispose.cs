/*
 * Drive and library operations build a dynamic query naming a class and one target key, then pass
 * it to QuerySingle with an operation name such as "Scan" or "OnOffline", discarding the result.
 * Dispose follows the standard pattern: the managed path logs off, logs any error, then disposes
 * the client once. Two static helpers map enum values to query strings, throwing on unrecognised
 * values.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using Microsoft.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Replay.Common.Implementation.NetVaultClient;
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.NetVaultClient
{
    internal partial class NetVaultClient : INetVaultClient
    {
        public void OnlineDevice(string driveId)
        {
            dynamic query = new ExpandoObject();
            query.classname = "NVBUDeviceDrive";

            dynamic target = new ExpandoObject();
            target.DriveId = driveId;

            // targetkeys is a one-element array, so each call acts on exactly one drive.
            query.targetkeys = new[] {target};
            QuerySingle<QueryResult>("OnOffline", query);
        }

        public void ScanDevice(string id)
        {
            dynamic query = new ExpandoObject();
            query.classname = "NVBUDeviceDrive";
            query.updates = "none";

            dynamic target = new ExpandoObject();
            target.DriveId = id;

            query.targetkeys = new[] {target};
            QuerySingle<QueryResult>("Scan", query);
        }

        public void ScanLibrary(string id)
        {
            dynamic query = new ExpandoObject();
            query.classname = "NVBUDeviceLibrary";
            query.updates = "none";
            // Unlike ScanDevice, the library scan also sets force to false.
            query.force = false;

            dynamic target = new ExpandoObject();
            target.LibraryId = id;

            query.targetkeys = new[] { target };
            QuerySingle<QueryResult>("Scan", query);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is Dispose")]
        protected virtual void Dispose(bool disposing)
        {
            // Called with false, nothing is released.
            if (disposing)
            {
                // _disposed is set only after the client is disposed, so later Dispose calls do
                // nothing.
                if (!_disposed)
                {
                    // Logoff failures are logged and swallowed so that _client.Dispose still runs.
                    try
                    {
                        Logoff();
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Error occurred during dispose");
                    }
                    _client.Dispose();
                    _disposed = true;
                }
            }
        }

        private static string GetSelectionSetType(SelectionSetType type)
        {
            switch (type)
            {
                case SelectionSetType.Backup:
                    return "backup";

                case SelectionSetType.Restore:
                    return "restore";

                default:
                    // Any value besides Backup or Restore, such as an integer cast to the enum,
                    // throws.
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        private static void SetupReuseOptions(CreateTargetSet targetSet, dynamic query)
        {
            // Only Never and Any are mapped; any other value throws before query gets a ReuseMedia
            // member.
            switch (targetSet.ReuseMedia)
            {
                case ReuseMedia.Never:
                    query.ReuseMedia = "NEVER";
                    break;

                case ReuseMedia.Any:
                    query.ReuseMedia = "ANY";
                    break;

                default:
                    throw new ArgumentOutOfRangeException("targetSet", "Invalid reuse media option");
            }
        }
    }
}
