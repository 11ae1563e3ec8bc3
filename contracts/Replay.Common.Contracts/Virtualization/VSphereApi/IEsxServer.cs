/*
 * Declares a live vSphere connection. It exposes the server's address, port and SSL thumbprint,
 * its version, and whether it is connected. It also reports storage-policy (PBM) support and
 * connection state, lists the policy profiles, and gives summaries of the host and of its folders.
 */
using System;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization.ESXi;

namespace Replay.Common.Contracts.Virtualization.VSphereApi
{
    /// <summary>
    /// A connection to an ESXi host or vCenter and its inventory.
    /// </summary>
    public interface IEsxServer : IDisposable
    {
        string Server { get; }

        int Port { get; }

        string SslThumbprint { get; }

        bool IsConnected { get; }

        Version EsxServerVersion { get; }

        bool IsPbmSupported { get; }

        bool IsPbmConnected { get; }

        PbmStorageProfileCollection StorageProfiles { get; }

        void Refresh();

        EsxServerSummary GetSummary();

        EsxServerFoldersSummary GetFoldersSummary();
    }
}
